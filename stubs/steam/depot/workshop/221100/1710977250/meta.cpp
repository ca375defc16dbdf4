protocol = 1;
publishedid = 1710977250;
name = "BaseBuildingPlus";
timestamp = 1690000000;
