/*
 * Tests for the ten-run trial in TrialService, each starting from the state that
 * LicenseTests.ClearState resets.
 */
using System.IO;
using Xunit;

namespace MelriLia.Optotipo.Tests
{
    public class TrialTests
    {
        public TrialTests()
        {
            LicenseTests.ClearState();
        }

        [Fact]
        public void TenRunsCountDownRemindAtThreeAndTheEleventhIsRefused()
        {
            // Each run lowers the count by one, and the reminder shows once three or fewer remain:
            // run 7 leaves 3 and shows it, while run 6 leaves 4 and does not.
            Assert.Equal(10, TrialService.GetRemainingRuns());
            Assert.False(TrialService.ShouldShowActivation());
            for (int run = 1; run <= 10; run++)
            {
                Assert.True(TrialService.TryConsumeRun(out var remaining, out var error));
                Assert.Null(error);
                Assert.Equal(10 - run, remaining);
                Assert.Equal(10 - run, TrialService.GetRemainingRuns());
                Assert.Equal(remaining <= 3, TrialService.ShouldShowActivation());
            }

            // The eleventh run is refused with 0 left and is not counted, so used runs stay at 10.
            Assert.False(TrialService.TryConsumeRun(out var left, out var message));
            Assert.Equal(0, left);
            Assert.Equal(UiText.Current("O limite de 10 execuções da avaliação foi atingido.", "The 10-run trial limit has been reached."), message);
            Assert.Equal(10, TrialService.GetUsedRuns());
        }

        [Fact]
        public void DeletingTheTrialFileKeepsTheCountAndAnUnreadableFileIsUsedUp()
        {
            TrialService.TryConsumeRun(out _, out _);
            TrialService.TryConsumeRun(out _, out _);
            // The count survives deleting the trial file.
            File.Delete(SharedPaths.TrialPath);
            Assert.Equal(2, TrialService.GetUsedRuns());

            LicenseTests.ClearState();
            SharedPaths.EnsureDataDirectory();
            // Five unreadable bytes in the trial file must count as all ten runs used.
            File.WriteAllBytes(SharedPaths.TrialPath, new byte[] { 1, 2, 3, 4, 5 });
            Assert.Equal(10, TrialService.GetUsedRuns());
            Assert.True(TrialService.ShouldShowActivation());
        }
    }
}
