protocol = 1;
publishedid = 843577117;
name = "RHSUSAF";
timestamp = 1702000000;
