/*
 * Test helper that drives the file-backed reader. SetReaders rewrites the file named by
 * WINSCARD_READERS and blocks until ATRUtils reports a reader or card change. Restore puts back
 * the single reader holding the card with the ATR kept here.
 */
using Caldania.DigitalSignature;
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>The stand-in card that stubs/card.sh makes, and its reader.</summary>
    static class Card
    {
        public const string ATR = "3BFF1800FF8131FE55006B02090200011101434E531131808E";
        public static readonly string Dir = Environment.GetEnvironmentVariable("CARD_DIR");
        public static readonly string Pin = Environment.GetEnvironmentVariable("CARD_PIN");
        static readonly string readers = Environment.GetEnvironmentVariable("WINSCARD_READERS");

        /// <summary>Writes the readers file and waits for the reader or card event that the change fires.</summary>
        public static void SetReaders(params string[] lines)
        {
            ATRUtils.GetATRs(); // the reader events are running
            // File.WriteAllLines ends every line with Environment.NewLine, hence the appended
            // newline in the comparison. An identical rewrite is skipped because the reader
            // watcher raises events only when reader names or a card's ATR change, so the wait
            // would time out.
            if (File.ReadAllText(readers) == string.Join(Environment.NewLine, lines) + Environment.NewLine) return;
            using (var changed = new ManualResetEventSlim())
            {
                EventHandler handler = (s, e) => changed.Set();
                // Both handlers are attached before the file is written, so a change event that
                // fires at once is not missed.
                ATRUtils.CardChangeEvent += handler;
                ATRUtils.ReaderChangeEvent += handler;
                try
                {
                    File.WriteAllLines(readers, lines);
                    Assert.True(changed.Wait(TimeSpan.FromSeconds(10)), "no reader event");
                }
                finally
                {
                    // The handlers are detached even when the wait fails, so later tests are not
                    // signalled through this disposed event.
                    ATRUtils.CardChangeEvent -= handler;
                    ATRUtils.ReaderChangeEvent -= handler;
                }
            }
        }

        public static void Restore() => SetReaders("Stand-in Reader 0=" + ATR);
    }
}
