using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Clients.BeInTouch;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the plug-in the way iiko Front does, on the example's world, and disposes it after the test.</summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly Guid Order1 = Guid.Parse("0d000000-0000-0000-0000-000000000001");
        protected static readonly Guid Order2 = Guid.Parse("0d000000-0000-0000-0000-000000000002");
        protected const string IvanPhone = "+7 (900) 111-22-33";
        private static readonly HttpClient Http = new();

        protected FrontHost Host { get; private set; }
        protected BeInTouchServer BeInTouch { get; private set; }
        private BeInTouchPlugin plugin;

        protected void Start(Action<JObject> changeWorld = null)
        {
            var world = JObject.Parse(File.ReadAllText("world.json"));
            // Edits apply before both loads, so both hosts see the same world.
            changeWorld?.Invoke(world);
            Host = FrontHost.Load(world.ToString());
            BeInTouch = BeInTouchServer.Load(world.ToString());
            Plugin.EvbeNor.PluginContext.ResetModule();
            plugin = new BeInTouchPlugin();
        }

        public void Dispose()
        {
            // Null-safe, so a second Dispose, as StartTests makes, does nothing.
            plugin?.Dispose();
            plugin = null;
        }

        protected static (HttpStatusCode Status, JToken Body) Get(string path)
        {
            using var response = Http.GetAsync("http://127.0.0.1:8585/" + path).Result;
            // Every body is parsed as JSON, error statuses included.
            return (response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }

        protected string[] Calls(string prefix)
        {
            lock (BeInTouch.Calls) return BeInTouch.Calls.Where(call => call.StartsWith(prefix)).ToArray();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Gives up silently after 100 × 50 ms, about 5 s, and leaves the next assertion to
            // report the failure.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }
    }
}
