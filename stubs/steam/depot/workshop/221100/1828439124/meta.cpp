protocol = 1;
publishedid = 1828439124;
name = "VPPAdminTools";
timestamp = 1699000000;
