name = "VPPAdminTools";
picture = "";
author = "Stand-in";
