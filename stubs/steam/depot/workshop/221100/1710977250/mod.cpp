name = "BaseBuildingPlus";
picture = "";
author = "Stand-in";
