name = "CF";
picture = "";
author = "Stand-in";
