protocol = 1;
publishedid = 450814997;
name = "CBA_A3";
timestamp = 1710000000;
