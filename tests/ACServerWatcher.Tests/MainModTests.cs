/*
 * Checks three things about MainMod's password helpers under one passphrase: text with non-ASCII
 * characters comes back unchanged after EncryptData and DecryptData, DecryptData throws
 * FormatException for text that is not Base64, and empty text gives an empty string both ways.
 */
using System;
using AcServerWatcher;
using Xunit;

namespace AcServerWatcher.Tests
{
    public class MainModTests
    {
        private const string Passphrase = "CONFIG_PASSWORD_PLACEHOLDER";

        [Fact]
        public void PasswordRoundTripsThroughEncryptAndDecrypt()
        {
            string cipher = MainMod.EncryptData("s3cret ção", Passphrase);
            Assert.NotEqual("s3cret ção", cipher);
            Assert.Equal("s3cret ção", MainMod.DecryptData(cipher, Passphrase));
        }

        [Fact]
        public void NonBase64TextThrowsFormatException()
        {
            Assert.Throws<FormatException>(() => MainMod.DecryptData("não é base64!", Passphrase));
        }

        [Fact]
        public void EmptyTextGivesEmptyString()
        {
            Assert.Equal("", MainMod.EncryptData("", Passphrase));
            Assert.Equal("", MainMod.DecryptData("", Passphrase));
        }
    }
}
