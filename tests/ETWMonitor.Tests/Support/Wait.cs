namespace ETWMonitor.Tests.Support;

/// <summary>Polls a condition every 100 ms until it holds or the tries run out, then asserts it.</summary>
public static class Wait
{
    public static Task Until(Func<bool> condition, int tries = 200) => Until(() => Task.FromResult(condition()), tries);

    public static async Task Until(Func<Task<bool>> condition, int tries = 200)
    {
        for (var i = 0; i < tries && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}
