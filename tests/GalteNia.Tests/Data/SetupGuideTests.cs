using GalteNia.Data;

namespace GalteNia.Tests.Data;

public class SetupGuideTests
{
    [Fact]
    public void KnownBrandResolvesToItsGuideAndUnknownFallsBackToGeneral()
    {
        var guides = AndroidSetupGuides.Load();

        var samsung = guides.Resolve(guides.Find("samsung"));
        Assert.Equal("Samsung", samsung.Brand);
        Assert.False(samsung.IsGeneral);
        // A sub-brand finds its maker's guide.
        Assert.Equal("Xiaomi", guides.Find("Redmi")?.Brand);

        var unknown = guides.Resolve(guides.Find("Nokia"));
        Assert.True(unknown.IsGeneral);
        // An unknown brand resolves to the General instance itself, not a copy.
        Assert.Same(guides.General, unknown);

        // A maker guide without screens shows the general ones.
        Assert.Same(guides.General.Simulate, guides.Resolve(guides.Find("Google")).Simulate);
    }

    [Fact]
    public void VersionGatedBlockerAppliesOnlyInsideItsAndroidRange()
    {
        var guides = AndroidSetupGuides.Load();
        var blocker = Assert.Single(guides.Resolve(guides.Find("Samsung")).Simulate!.Blockers!);

        // The blocker begins at Android 14 and also applies when the version is unknown (null).
        Assert.False(blocker.AppliesTo(13));
        Assert.True(blocker.AppliesTo(14));
        Assert.True(blocker.AppliesTo(null));
        // The range 9–11 covers its ends only; 12 falls outside.
        Assert.False(new SimBlocker("x", 9, 11, null).AppliesTo(12));
    }
}
