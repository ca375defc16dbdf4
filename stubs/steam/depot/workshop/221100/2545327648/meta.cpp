protocol = 1;
publishedid = 2545327648;
name = "Dabs Framework";
timestamp = 1708000000;
