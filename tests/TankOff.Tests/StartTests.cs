using TankOff.UnityPlayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace TankOff.Tests
{
    /// <summary>P0: the start boots, loads the first scene, runs frames for N seconds and exits 0.</summary>
    public class StartTests
    {
        [Fact]
        public void StartRunsTheFirstSceneForTheGivenSecondsAndExitsZero()
        {
            Assert.Equal(0, Program.Main(new[] { "--seconds", "0.5" }));

            Assert.Equal("Preload", SceneManager.GetActiveScene().name);
            Assert.Equal(30, Time.frameCount);
            Assert.InRange(Time.time, 0.49f, 0.51f);
            Assert.Empty(Engine.Exceptions);
            Assert.Equal(2, Program.Main(new[] { "--frames" }));
        }
    }
}
