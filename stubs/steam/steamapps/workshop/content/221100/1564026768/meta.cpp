protocol = 1;
publishedid = 1564026768;
name = "Community-Online-Tools";
timestamp = 1701000000;
