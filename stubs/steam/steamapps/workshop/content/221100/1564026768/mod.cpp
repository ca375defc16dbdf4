name = "Community-Online-Tools";
picture = "";
author = "Stand-in";
