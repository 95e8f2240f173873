namespace CodeConstellation.App.Components.Navigation;

/// <summary>The four places, in the order of the top pill and the shortcuts 1 to 4.</summary>
public enum Place
{
    Overview,
    Does,
    Keeps,
    Built
}
