protocol = 1;
publishedid = 2116151222;
name = "DayZ-Expansion-Bundle";
timestamp = 1712000000;
