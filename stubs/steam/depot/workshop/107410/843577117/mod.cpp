name = "RHSUSAF";
picture = "";
author = "Stand-in";
