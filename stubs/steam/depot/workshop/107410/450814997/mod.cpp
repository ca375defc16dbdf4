name = "CBA_A3";
picture = "";
author = "Stand-in";
