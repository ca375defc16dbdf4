name = "CUP Terrains - Core";
picture = "";
author = "Stand-in";
