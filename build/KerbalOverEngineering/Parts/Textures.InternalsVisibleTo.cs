// The Parallax payload (046) uses the one copy of the stock scaled texture source and definition
// compiled into the main plug-in.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("StockOverEngineering.ParallaxResidency")]
