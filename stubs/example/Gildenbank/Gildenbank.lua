-- Beispiel-Addon für den Website-Stand-in
print("Gildenbank geladen")
