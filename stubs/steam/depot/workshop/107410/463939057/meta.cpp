protocol = 1;
publishedid = 463939057;
name = "ace";
timestamp = 1711000000;
