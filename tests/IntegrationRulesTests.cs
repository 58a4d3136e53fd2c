using Xunit;

namespace IxneMex.Tests
{
    public class IntegrationRulesTests
    {
        [Fact]
        public void SetupAndStatusAnswers()
        {
            Assert.True(IntegrationRules.SetupSucceeded(0, "{\"ok\":true,\"command\":\"setup\"}"));
            // A nonzero exit fails even when the output says ok.
            Assert.False(IntegrationRules.SetupSucceeded(1, "{\"ok\":true,\"command\":\"setup\"}"));
            // The answer must name the setup command.
            Assert.False(IntegrationRules.SetupSucceeded(0, "{\"ok\":true,\"command\":\"status\"}"));
            const string configured = "{\"ok\":true,\"command\":\"status\",\"configured\":true,\"configuration\":{\"agents\":[\"opencode\"]}}";
            Assert.True(IntegrationRules.StatusConfigured(0, configured));
            // agents must be an array that contains opencode.
            Assert.False(IntegrationRules.StatusConfigured(0, configured.Replace("[\"opencode\"]", "\"opencode\"")));
            // A state field such as revoked means not configured.
            Assert.False(IntegrationRules.StatusConfigured(0, configured.Replace("}}", "},\"state\":\"revoked\"}")));
            // The answer must be a JSON object, not wrapped in an array.
            Assert.False(IntegrationRules.StatusConfigured(0, "[" + configured + "]"));
        }

        [Fact]
        public void UnconfiguredIsReadFromEitherStream()
        {
            // NOT_CONFIGURED on stderr counts even when stdout is empty.
            Assert.True(IntegrationRules.StatusUnconfigured("", "{\"error\":{\"code\":\"NOT_CONFIGURED\"}}"));
            Assert.True(IntegrationRules.StatusUnconfigured("{\"ok\":true,\"command\":\"status\",\"configured\":false}", "noise"));
            // A revoked state is neither configured nor unconfigured, which ConfigureAsync turns
            // into EXISTING_CONNECTION_CHECK_FAILED.
            Assert.False(IntegrationRules.StatusUnconfigured("{\"ok\":true,\"command\":\"status\",\"configured\":false,\"state\":\"revoked\"}", ""));
        }

        [Fact]
        public void ErrorCodesPassOnlyWhenKnownAndStderrWins()
        {
            Assert.Equal("OAUTH_TIMEOUT", IntegrationRules.ErrorCode("{\"error\":{\"code\":\"OAUTH_TIMEOUT\"}}"));
            // Codes the rules do not know become CONFIGURATION_FAILED.
            Assert.Equal("CONFIGURATION_FAILED", IntegrationRules.ErrorCode("{\"error\":{\"code\":\"SOMETHING_NEW\"}}"));
            Assert.Equal("CONFIGURATION_FAILED", IntegrationRules.ErrorCode("not json"));
            // A code parsed from stderr wins over the one on stdout.
            Assert.Equal("NETWORK_ERROR", IntegrationRules.ErrorCode("{\"error\":{\"code\":\"MANIFEST_INVALID\"}}", "{\"error\":{\"code\":\"NETWORK_ERROR\"}}"));
            // When stderr does not parse, the stdout code is used.
            Assert.Equal("MANIFEST_INVALID", IntegrationRules.ErrorCode("{\"error\":{\"code\":\"MANIFEST_INVALID\"}}", "plain text"));
        }

        [Fact]
        public void ClientEntryRules()
        {
            // A quoted path drops its arguments, and a numeric icon index is stripped.
            Assert.Equal("/opt/OpenCode/OpenCode.exe", IntegrationRules.IconExecutable("\"/opt/OpenCode/OpenCode.exe\" --flag"));
            Assert.Equal("/opt/OpenCode/OpenCode.exe", IntegrationRules.IconExecutable("/opt/OpenCode/OpenCode.exe,0"));
            // These are refused: a non-numeric index, a bare file name, and a path that is not an
            // exe.
            Assert.Null(IntegrationRules.IconExecutable("/opt/OpenCode/OpenCode.exe,icon"));
            Assert.Null(IntegrationRules.IconExecutable("OpenCode.exe"));
            Assert.Null(IntegrationRules.IconExecutable("/opt/OpenCode/OpenCode.ico"));
            Assert.True(IntegrationRules.IsClientDisplayName("opencode"));
            Assert.True(IntegrationRules.IsClientDisplayName("OpenCode 2.1"));
            // Extra words other than a version make the display name someone else's.
            Assert.False(IntegrationRules.IsClientDisplayName("OpenCode Helper"));
            Assert.True(IntegrationRules.CompatibleVersion("2.1.4.0"));
            Assert.False(IntegrationRules.CompatibleVersion("2.1.4.1"));
            Assert.False(IntegrationRules.CompatibleVersion("2.1"));
        }
    }
}
