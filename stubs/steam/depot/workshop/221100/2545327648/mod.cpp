name = "Dabs Framework";
picture = "";
author = "Stand-in";
