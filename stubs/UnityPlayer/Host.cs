// The start: boots the player (also used by the tests, which then drive frames themselves).
using System;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;

namespace TankOff.UnityPlayer
{
    public static class Host
    {
        /// <summary>Where PlayerPrefs live unless a test points elsewhere (Unity's Linux player uses ~/.config/unity3d/Company/Product).</summary>
        public static string DefaultDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", "Zalritor", "TankOff");

        /// <summary>Boots a fresh player and loads the first scene, as Unity's player does at launch (a QA build gives its
        /// product name, e.g. "TankOff TEST"; a portal build its publisher).</summary>
        public static void Boot(string persistentDataPath = null, string productName = null, Zalritor.Publisher publisher = Zalritor.Publisher.None)
        {
            // Unity's player starts each launch in a fresh process; Reset lets one process boot
            // more than once.
            Engine.Reset();
            if (productName != null) Engine.ProductName = productName;
            Scenes.TargetPublisher = publisher;
            Engine.Boot(new[] { typeof(Zalritor.Core.Keys.OnboardingState).Assembly }, persistentDataPath ?? DefaultDataPath,
                Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
            Scenes.Register();
            Prefabs.Register();
            Assets.Register();   // the Resources are there from the start (TelsalinHostBootstrap loads its events after the assemblies)
            Engine.RunBootstraps(RuntimeInitializeLoadType.SubsystemRegistration);
            Engine.RunBootstraps(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Engine.RunBootstraps(RuntimeInitializeLoadType.BeforeSplashScreen);
            Engine.RunBootstraps(RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadScene(Engine.SceneNames[0]);
            Engine.RunBootstraps(RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }
}
