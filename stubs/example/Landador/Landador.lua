-- Beispiel-Addon für den Website-Stand-in
print("Landador geladen")
