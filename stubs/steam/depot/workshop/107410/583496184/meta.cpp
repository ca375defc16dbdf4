protocol = 1;
publishedid = 583496184;
name = "CUP Terrains - Core";
timestamp = 1695000000;
