namespace Voicefall.Tests;

public sealed class TrialGateTests : TempAppData
{
    [Fact]
    public void LapsedTrialIsRemindedOncePerDay()
    {
        Assert.True(TrialGate.IsExpired("trial", trialStarted: true, daysLeft: 0));

        var today = TrialGate.DayString(DateTime.Now);
        TrialGate.LastRemindedDay = today;
        Assert.False(TrialGate.ShouldRemind(today, TrialGate.LastRemindedDay!));
        Assert.True(TrialGate.ShouldRemind(TrialGate.DayString(DateTime.Now.AddDays(1)), TrialGate.LastRemindedDay!));
    }

    [Theory]
    [InlineData("paid", true, 0)]
    [InlineData("trial", false, 0)]
    [InlineData("trial", true, 1)]
    public void NotExpiredWhenPaidUnstartedOrWithDaysLeft(string entitlement, bool trialStarted, int daysLeft)
    {
        Assert.False(TrialGate.IsExpired(entitlement, trialStarted, daysLeft));
    }
}
