protocol = 1;
publishedid = 1559212036;
name = "CF";
timestamp = 1700000000;
