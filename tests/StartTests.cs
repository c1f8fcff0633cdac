/*
 * Checks plug-in start-up against the world file. A full start connects to BeInTouchServer once
 * and fills PluginContext's plug-in and POS settings, and Dispose disconnects. A missing
 * restaurant code makes the server refuse the connection and leaves those settings null.
 */
using System;
using Awesome.Iiko.Pos.Models;
using Plugin.EvbeNor;
using Xunit;

namespace Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void Start_ConnectsTerminalAndKeepsItsSettings_DisposeDisconnects()
        {
            Start();

            // Exactly one Connect call is recorded, and the server answered it as connected.
            Assert.Equal(new[] { "Connect ips=127.0.0.1 port=8585 version=2.5.22 main=True: connected" }, Calls("Connect"));
            Assert.Equal("rest-001", PluginContext.PluginConfig.RestaurantCode);
            Assert.Equal("https://beintouch.example/join/rest-001", PluginContext.PluginConfig.JoinUsUrl);
            Assert.Equal("secret-key", PluginContext.PluginConfig.Key);
            var pos = PluginContext.PosConfig;
            Assert.True(pos.IsEnabled);
            // The same credentials are checked both as the raw login:password string and as a
            // PosCredentials pair.
            Assert.Equal(("localhost", 9595, "pos:pos-secret"), (pos.Address, pos.Port, pos.CredentialsString));
            Assert.Equal(new PosCredentials("pos", "pos-secret"), pos.Credentials);
            Assert.Equal(Guid.Parse("5f0b6a2e-2c4d-4f6e-9a1b-000000000001"), pos.WalletId);
            Assert.Equal(Guid.Parse("5f0b6a2e-2c4d-4f6e-9a1b-000000000002"), pos.DepositWalletId);

            // Called directly here, and xUnit calls Dispose again after the test.
            Dispose();

            Assert.Single(Calls("Disconnect"));
            Assert.False(BeInTouch.Connected);
        }

        [Fact]
        public void Start_WithoutRestaurantCode_LeavesPluginConfigEmpty()
        {
            Start(world => world["BeInTouch"]["RestaurantCode"] = null);

            Assert.EndsWith("refused, no restaurant code", Assert.Single(Calls("Connect")));
            Assert.False(BeInTouch.Connected);
            Assert.Null(PluginContext.PluginConfig.RestaurantCode);
            Assert.Null(PluginContext.PluginConfig.Key);
            Assert.Null(PluginContext.PosConfig.Address);
        }
    }
}
