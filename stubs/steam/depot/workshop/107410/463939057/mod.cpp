name = "ace";
picture = "";
author = "Stand-in";
