namespace GalteNia.Tests;

// Tests that change the process's environment (GALTENIA_PHONES, PATH, XDG_DATA_HOME) run alone: another test
// starting a tool or building a store meanwhile would see the changed value.
[CollectionDefinition("phones", DisableParallelization = true)]
public class PhonesCollection;

[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;
