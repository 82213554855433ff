namespace GalteNia.Tests;

// Tests that change the process's environment (GALTENIA_PHONES, PATH, XDG_DATA_HOME) run alone: another test
// starting a tool or building a store meanwhile would see the changed value.
[CollectionDefinition("phones", DisableParallelization = true)]
public class PhonesCollection;

[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>Builds with LocalApplicationData, which .NET takes from XDG_DATA_HOME on Linux, pointed at a temp folder,
/// then puts the variable back.</summary>
internal static class DataHome
{
    public static T In<T>(string dataHome, Func<T> build)
    {
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try { return build(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }
}
