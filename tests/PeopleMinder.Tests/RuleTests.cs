/*
 * Checks two rules by direct calls, with no process, directory or SMTP server: how
 * TokenizationHelper replaces %Name% tokens from a Hashtable of values, and how
 * ConfigurationSchedule parses its list of days before expiration.
 */
using System.Collections;
using MitaNix.PeopleMinder.Configuration;
using MitaNix.PeopleMinder.Helper;
using Xunit;

namespace MitaNix.PeopleMinder.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TokenizationLeavesWhatItCannotReplace()
        {
            Hashtable attributes = new Hashtable();
            attributes.Add("Mail", "a@b.test");
            attributes.Add("NumberOfDays", 7);

            // Each %Name% with a value in the table is replaced, and the integer 7 is written as
            // plain text.
            Assert.Equal("7 days, a@b.test", TokenizationHelper.deTokenizeMessageParameter("%NumberOfDays% days, %Mail%", attributes));
            // An unknown token keeps its first '%', and the closing one may open a known token.
            Assert.Equal("%xa@b.test", TokenizationHelper.deTokenizeMessageParameter("%x%Mail%", attributes));
            // A token with no value stays as it is.
            Assert.Equal("%SAMAccountName%", TokenizationHelper.deTokenizeMessageParameter("%SAMAccountName%", attributes));
            // A lone '%' with no closing one is left as it is.
            Assert.Equal("100% sure", TokenizationHelper.deTokenizeMessageParameter("100% sure", attributes));
        }

        [Fact]
        public void ScheduleKeepsUniqueWholeNumbers()
        {
            // Spaces are trimmed, the non-number x and the second 5 are dropped, and the order 7,
            // 5 is kept; the text property is then rewritten as "7,5".
            ConfigurationSchedule schedule = new ConfigurationSchedule() { DaysBeforeExpirationToSend = "7, 5,x,5" };
            Assert.Equal(new[] { 7, 5 }, schedule.DaysBeforeExpiration);
            Assert.Equal("7,5", schedule.DaysBeforeExpirationToSend);
        }
    }
}
