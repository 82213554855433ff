using GalteNia.Data;

namespace GalteNia.Tests.Data;

public class DeviceFamiliesTests
{
    [Fact]
    public void FamilyMatchesEverySearchWord()
    {
        string[] terms = ["samsung", "s23"];

        // A family hits only if every term matches it, and exactly one does here.
        var hits = DeviceFamilies.Load().Where(f => terms.All(f.Matches));

        Assert.Equal("Galaxy S", Assert.Single(hits).Name);
    }
}
