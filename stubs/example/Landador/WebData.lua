-- Landador WebData
LandadorWebData = {
  generated = 0,
}
