// Stands in for Rhino itself: loads the three plug-ins and takes typed commands.
return 0;
