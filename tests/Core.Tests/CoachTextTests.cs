/*
 * Checks the coach text picker: random good and bad texts never repeat twice in a row, keep their
 * colours and share no text. The program's own texts hold three good ones, and the initial,
 * first-time and affirmation texts exist. The second test builds a picker from section|text|colour
 * lines to show that sections with one entry or none still answer.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRia.Core.Contracts;
using QuaveRia.Core.Enums;
using QuaveRia.Core.Impls;
using Xunit;

namespace Core.Tests
{
    public class CoachTextTests
    {
        [Fact]
        public void CoachTextsArePickedAtRandomAndNeverTheSameTwiceRunning()
        {
            using (var program = new Program(openStore: false))
            {
                var texts = program.Get<ICoachTextManager>();
                // Sixty draws make it all but certain that every good text shows up, so the count
                // of three distinct texts checks the whole set.
                var good = Enumerable.Range(0, 60).Select(i => texts.GetRandomGoodPostureText()).ToList();
                var bad = Enumerable.Range(0, 60).Select(i => texts.GetRandomBadPostureText()).ToList();

                Assert.All(good.Zip(good.Skip(1), (a, b) => a.Text != b.Text), Assert.True);
                Assert.All(bad.Zip(bad.Skip(1), (a, b) => a.Text != b.Text), Assert.True);
                Assert.Equal(3, good.Select(m => m.Text).Distinct().Count());
                Assert.All(good, m => Assert.Equal(CoachMessageColorType.Green, m.CoachMessageColorType));
                Assert.All(bad, m => Assert.Equal(CoachMessageColorType.Red, m.CoachMessageColorType));
                Assert.Empty(good.Select(m => m.Text).Intersect(bad.Select(m => m.Text)));

                var initial = texts.GetInitialTexts();
                Assert.Equal(2, initial.Count);
                Assert.Equal(2, texts.GetInitialFirstTimeTexts().Count);
                Assert.NotNull(texts.GetRandomAlignAffirmationText());
            }
        }

        [Fact]
        public void SectionsWithOneTextOrNoneDoNotThrow()
        {
            var texts = new CoachTextFromFile("GoodPostureRandom|Only one|g\nBadPostureRandom\n");

            Assert.Equal("Only one", texts.GetRandomGoodPostureText().Text);
            // With only one text the no-repeat rule cannot hold, so the same text comes back.
            Assert.Equal("Only one", texts.GetRandomGoodPostureText().Text);
            // A section with no texts gives a message with empty text rather than throwing.
            Assert.Equal(string.Empty, texts.GetRandomBadPostureText().Text);
        }
    }
}
