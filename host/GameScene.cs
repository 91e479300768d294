using System;
using System.IO;
using Nebula;
using QFSW.QC;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Tellatia.Host
{
    public static partial class SceneBuilder
    {
        /// <summary>The player's input actions (Input/Tellatia.inputactions beside the program), or null.</summary>
        public static InputActionAsset Controls { get; private set; }

        /// <summary>The screens the game looks up, each a UIDocument with its view (UI/NAME.uxml) and its component,
        /// in drawing order.</summary>
        static readonly Type[] Screens =
        {
            typeof(Hud), typeof(TabScreen), typeof(VendorScreen), typeof(JobBoardScreen), typeof(FabricatorScreen),
            typeof(NavMapScreen), typeof(BuildMenuScreen), typeof(ShipPicker), typeof(TravelOverlay), typeof(JoinScreen),
        };

        /// <summary>
        /// The game's scene, built with the game's arguments (Nebula and the game read them from the command line):
        /// the game-mode object (Nebula's bootstrap and debug overlay, TellatiaGameMode with its prefabs), the main
        /// camera, the screens, the dev console, the planets seen from space and the per-client horizon.
        /// </summary>
        public static TellatiaGameMode OpenGame(string[] args)
        {
            CommandLine.Set(args);
            TellatiaGameMode mode = null;
            Load(() =>
            {
                // The project's layers: pawns and vehicles.
                EngineLoop.SetLayerName(Prefabs.PawnLayer, "Pawn");
                EngineLoop.SetLayerName(Prefabs.VehicleLayer, "Vehicle");
                var controls = Path.Combine(AppContext.BaseDirectory, "Input/Tellatia.inputactions");
                Controls = File.Exists(controls) ? InputActionAsset.FromJson(File.ReadAllText(controls)) : null;
                if (Controls == null) Debug.LogWarning("[host] no Input/Tellatia.inputactions: the player gets no input");

                var prefabs = Prefabs.Build();
                var config = ScriptableObject.CreateInstance<NebulaConfig>();
                config.NetworkPrefabs = prefabs.NetworkList();
                // The aud the gateway takes sign-in tokens for: the game's (TellatiaAccountSettings' audience).
                config.AuthAudience = "tellatia";

                var game = new GameObject("Game");
                game.SetActive(false);
                game.AddComponent<NebulaBootstrap>().Config = config;
                game.AddComponent<NebulaDebugOverlay>();
                mode = game.AddComponent<TellatiaGameMode>();
                mode.PlayerPrefab = prefabs.Player;
                mode.ShipPrefab = prefabs.Starhopper;
                mode.MinervaPrefab = prefabs.Minerva;
                mode.PouchPrefab = prefabs.Pouch;
                mode.ScavengerPrefab = prefabs.Scavenger;
                mode.ScavCachePrefab = prefabs.ScavCache;
                mode.ClaimBeaconPrefab = prefabs.ClaimBeacon;
                mode.StructureSectionPrefab = prefabs.StructureSection;
                mode.CratePrefabs = prefabs.Crates;
                mode.TracerMaterial = new Material((Shader)null) { name = "Tracer" };
                game.SetActive(true);

                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.SetActive(false);
                camera.AddComponent<Camera>();
                camera.AddComponent<FirstPersonCamera>().Controls = Controls;
                camera.SetActive(true);

                var settings = Settings();
                for (var i = 0; i < Screens.Length; i++)
                {
                    var view = "UI/" + Screens[i].Name + ".uxml";
                    if (!File.Exists(Path.Combine(AppContext.BaseDirectory, view)))
                    {
                        Debug.LogWarning($"[host] no view {view}: {Screens[i].Name} left out of the scene");
                        continue;
                    }
                    var screen = Document(Screens[i].Name, settings, view);
                    screen.GetComponent<UIDocument>().sortingOrder = i;
                    var component = screen.AddComponent(Screens[i]);
                    if (component is TravelOverlay overlay)
                    {
                        overlay.TunnelPrefab = prefabs.Tunnel;
                        overlay.TunnelLoop = Resources.Load<AudioClip>("Audio/TunnelLoop");
                    }
                    screen.SetActive(true);
                }

                var console = new GameObject("DevConsole");
                console.SetActive(false);
                console.AddComponent<DevConsole>().ConsolePrefab = EngineLoop.CreatePrefab("Quantum Console").AddComponent<QuantumConsole>();
                console.SetActive(true);

                var world = new GameObject("World");
                world.SetActive(false);
                world.AddComponent<SpacePlanets>().SphereMaterial = new Material((Shader)null) { name = "PlanetSphere" };
                world.AddComponent<FarScatter>();
                world.AddComponent<DistantGround>();
                world.SetActive(true);
            });
            return mode;
        }
    }
}
