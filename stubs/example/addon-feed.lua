-- Landador WebData (Beispiel-Feed des Website-Stand-ins)
LandadorWebData = {
  generated = 1765700000,
  events = {
    { title = "Gildenabend", time = "2026-12-18 20:00" },
    { title = "Raid: Naxxramas", time = "2026-12-20 19:30" },
  },
}
