namespace GalteNia.App.ViewModels;

/// <summary>How a location's results are laid out.</summary>
public enum ResultsLayout { List, Grid, Tiles, Conversation }
