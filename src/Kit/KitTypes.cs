namespace PrivaFen.Kit;

internal enum KButtonStyle { Primary, Secondary, Subtle, Danger }

/// <summary>The spacing steps of the window, tightest first.</summary>
internal enum Density { Compact, Normal, Spacious }

/// <summary>Where frame layouts are kept, by key.</summary>
internal interface IKitLayoutStore
{
    string Load(string key);
    void Save(string key, string value);
}
