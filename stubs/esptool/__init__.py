# Stand-in for esptool and an ESP32 board, for machines with neither (see README). Not the real tool.
__version__ = "5.0.0"
