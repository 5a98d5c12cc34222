name = "Mod A";
