name = "DayZ-Expansion-Bundle";
picture = "";
author = "Stand-in";
