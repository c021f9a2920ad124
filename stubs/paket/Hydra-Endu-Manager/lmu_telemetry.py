# Platzhalter fuer lmu_telemetry.py, die Telemetrie des Hydra Endu Manager
# (liest im echten Paket das Spiel Le Mans Ultimate). Zeigt nur, was sie bekommt.
import json
import os
import sys

print("Platzhalter der Telemetrie")
print("Argumente: " + json.dumps(sys.argv[1:]))
print("Ordner: " + os.getcwd())
with open("config.json") as f:
    print("Einstellungen: " + json.dumps(json.load(f)))
