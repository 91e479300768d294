using System.Collections.Generic;
using Nebula;
using Tellatia;
using UnityEngine;

namespace Tellatia.Host
{
    /// <summary>
    /// The game's prefabs as blank placeholders (in Unity, editor menus build them): a GameObject outside the
    /// scene with the game's components, their fields and a collider, and the children the code looks up by name.
    /// </summary>
    public static class Prefabs
    {
        public sealed class Set
        {
            public GameObject Player, Tunnel, Starhopper, Minerva, Pouch, Scavenger, ScavCache, ClaimBeacon, StructureSection;
            public GameObject[] Crates;

            /// <summary>Nebula's prefab list, as the project's NebulaConfig holds it.</summary>
            public List<GameObject> NetworkList()
            {
                var list = new List<GameObject> { Player, Starhopper, Minerva, Pouch };
                list.AddRange(Crates);
                return list;
            }
        }

        public static Set Build()
        {
            var set = new Set
            {
                Player = Player("Player", out _),
                Tunnel = Tunnel(),
                // The Starhopper as the bot scripts walk it: up the ramp from z -7.6, the cockpit door at z 4.5,
                // the pilot seat at z 8.15, the hold's cell (0, 0, 2) at z 0; a passenger seat in the cockpit.
                Starhopper = Ship("Starhopper", ShipKind.Starhopper, new Hull { HalfWidth = 1.6f, Deck = -1.2f, Roof = 1.5f, Bow = 9.4f,
                    Hinge = -3.2f, Ramp = 3.6f, Bulkhead = 4.5f, Pilot = 8.15f, Hold = new Vector3Int(2, 2, 3), HoldZ = -1f,
                    Seats = new[] { new Vector2(1f, 5.4f) } }),
                // The Minerva: its lounge (TellatiaBot.LoungeA/LoungeB, x -2 at z 3.5 and 6.5) on the deck, with seats
                // beside it and across the aisle.
                Minerva = Ship("Minerva", ShipKind.Minerva, new Hull { HalfWidth = 6f, Deck = 0.5f, Roof = 5f, Bow = 22f,
                    Hinge = -15f, Ramp = 7.5f, Bulkhead = 16f, Pilot = 20f, Hold = new Vector3Int(4, 3, 6), HoldZ = -10f,
                    Seats = new[] { new Vector2(-3.2f, 3.5f), new Vector2(-3.2f, 6.5f), new Vector2(3.2f, 3.5f), new Vector2(3.2f, 6.5f) } }),
                Pouch = Pouch(),
                Scavenger = Scavenger(),
                ScavCache = ScavCache(),
                ClaimBeacon = ClaimBeacon(),
                StructureSection = StructureSection(),
                Crates = new[] { Crate(CrateSize.One), Crate(CrateSize.Two), Crate(CrateSize.Four), Crate(CrateSize.Eight) },
            };
            EngineLoop.AddResource("Locations/FrontierTown", FrontierTown());
            EngineLoop.AddResource("Locations/ScavCamp", ScavCamp());
            EngineLoop.AddResource("Dungeons/Bunker", BunkerInterior());
            EngineLoop.AddResource("Locations/BunkerEntrance", BunkerEntrance());
            EngineLoop.AddResource("Nodes/Rock", Rock());
            EngineLoop.AddResource("Zones/Marker", ZoneMarker());
            EngineLoop.AddResource("Zones/Beacon", ZoneBeacon());
            return set;
        }

        /// <summary>A child made under its parent before any component is added, so nothing on it wakes in a prefab.</summary>
        static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static T Box<T>(GameObject go, Vector3 size, Vector3 center = default) where T : Component
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return go.GetComponent<T>();
        }

        static ItemContainer.Compartment Compartment(string name, string noun, float volume, bool bound = false, float data = 50f) =>
            new ItemContainer.Compartment { Name = name, Noun = noun, Volume = volume, Bound = bound, DataStorage = data };

        /// <summary>A pawn: the player and the scavenger share it.</summary>
        static GameObject Player(string name, out PlayerController controller)
        {
            var go = EngineLoop.CreatePrefab(name);
            go.layer = PawnLayer;
            go.AddComponent<NetworkIdentity>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.radius = 0.35f;
            capsule.center = new Vector3(0f, 0.9f, 0f);
            go.AddComponent<ItemContainer>().Compartments = new[]
            {
                Compartment(ItemContainer.InventoryName, "inventory", 0.5f),
                Compartment(ItemContainer.GearName, "gear slots", 0.5f, data: 0f),   // gear holds things worn, no data
                Compartment(ItemContainer.FabricatorInputName, "Fabricator input", 0f, true),
                Compartment(ItemContainer.FabricatorDataName, "Fabricator data", 0f, true),
                Compartment(ItemContainer.FabricatorOutputName, "Fabricator output", 0f, true),
            };
            go.AddComponent<PlayerWallet>();
            go.AddComponent<PlayerContracts>();
            go.AddComponent<PersistentEntity>();
            var body = Child(go, "Body", new Vector3(0f, 0.9f, 0f));
            body.layer = PawnLayer;
            var visuals = go.AddComponent<PlayerVisuals>();
            visuals.Body = body.AddComponent<MeshRenderer>();
            visuals.BodyRoot = body.transform;
            controller = go.AddComponent<PlayerController>();
            controller.Controls = SceneBuilder.Controls;
            return go;
        }

        static GameObject Scavenger()
        {
            var go = Player("Scavenger", out _);
            // A camp's scavengers are its own (its chunk state tops them up), not saved entities: a store kept between
            // runs would bring back every one of them beside the camp's new ones.
            Object.DestroyImmediate(go.GetComponent<PersistentEntity>());
            go.AddComponent<Tellatia.Scavenger>();
            return go;
        }

        static GameObject ScavCache()
        {
            var go = EngineLoop.CreatePrefab("ScavCache");
            go.AddComponent<NetworkIdentity>();
            Box<BoxCollider>(go, new Vector3(1.2f, 0.8f, 0.8f), new Vector3(0f, 0.4f, 0f));
            go.AddComponent<ItemContainer>().Compartments = new[] { Compartment(ItemContainer.CrateContentsName, "cache", Tellatia.ScavCache.Volume) };
            go.AddComponent<Tellatia.ScavCache>();
            return go;
        }

        static GameObject Pouch()
        {
            var go = EngineLoop.CreatePrefab("Pouch");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<SphereCollider>().radius = 0.3f;
            go.AddComponent<ItemContainer>().Compartments = new[] { Compartment(ItemContainer.CrateContentsName, "pouch", 1f) };
            go.AddComponent<ItemPouch>();
            return go;
        }

        static GameObject Crate(CrateSize size)
        {
            var units = (int)size;
            var go = EngineLoop.CreatePrefab("Crate " + units + " SSU");
            go.AddComponent<NetworkIdentity>();
            Box<BoxCollider>(go, Tellatia.Crate.CellsOf(size));
            go.AddComponent<Rigidbody>();
            go.AddComponent<FrameAttachment>();
            go.AddComponent<PersistentEntity>();   // its contents and snap are saved, and go with a stored ship
            go.AddComponent<ItemContainer>().Compartments = new[] { Compartment(ItemContainer.CrateContentsName, "crate", units) };
            go.AddComponent<Tellatia.Crate>().Size = size;
            Child(go, "Model");
            return go;
        }

        static GameObject ClaimBeacon()
        {
            var go = EngineLoop.CreatePrefab("ClaimBeacon");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<PersistentEntity>();
            Box<BoxCollider>(go, new Vector3(0.6f, 1.6f, 0.6f), new Vector3(0f, 0.8f, 0f));
            go.AddComponent<Tellatia.ClaimBeacon>();
            Child(go, "Model").AddComponent<MeshRenderer>();
            return go;
        }

        static GameObject StructureSection()
        {
            var go = EngineLoop.CreatePrefab("StructureSection");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<FrameAttachment>();
            go.AddComponent<PersistentEntity>();
            go.AddComponent<Tellatia.StructureSection>();
            return go;
        }

        /// <summary>A ship's placeholder shape in its own frame (x across, y up, z forward; metres): the inside's half
        /// width, the deck's top and the roof's underside, the bow's inner face, the ramp's hinge at the deck's back edge
        /// and its length, the cockpit bulkhead, the pilot seat, the hold's cells and centre, and the other seats (x, z).</summary>
        sealed class Hull
        {
            public float HalfWidth, Deck, Roof, Bow, Hinge, Ramp, Bulkhead, Pilot, HoldZ;
            public Vector3Int Hold;
            public Vector2[] Seats;
        }

        /// <summary>A ship: a hollow hull (deck, roof, side walls, bow) whose origin stands GearClearance above the
        /// ground with the belly BellyClearance below it; the ramp, hinged at the deck's back edge, closes the tail
        /// leaning up aft and lowers to the ground; a bulkhead with the cockpit door, a pilot seat and other seats,
        /// controls, engine sounds, landing gear, a hold and the cargo rack shown once fitted.</summary>
        static GameObject Ship(string name, ShipKind kind, Hull h)
        {
            var go = EngineLoop.CreatePrefab(name);
            go.layer = VehicleLayer;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Container>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<PersistentEntity>();
            var ship = go.AddComponent<ShipController>();
            const float skin = 0.2f, closed = 26.6f;   // the closed ramp leans up aft: the tail's underside
            float belly = ship.BellyClearance, w = h.HalfWidth + skin, top = h.Roof + skin, bow = h.Bow + skin;
            float tail = h.Hinge - h.Ramp * Mathf.Cos(closed * Mathf.Deg2Rad), rampEnd = h.Deck + h.Ramp * Mathf.Sin(closed * Mathf.Deg2Rad);
            void Panel(string part, Vector3 min, Vector3 max) => Box<BoxCollider>(Child(go, part, (min + max) / 2f), max - min);
            Panel("Deck", new Vector3(-w, -belly, h.Hinge), new Vector3(w, h.Deck, bow));
            Panel("Roof", new Vector3(-w, h.Roof, tail - skin), new Vector3(w, top, bow));
            Panel("Port wall", new Vector3(-w, -belly, tail - skin), new Vector3(-h.HalfWidth, top, bow));
            Panel("Starboard wall", new Vector3(h.HalfWidth, -belly, tail - skin), new Vector3(w, top, bow));
            Panel("Bow", new Vector3(-w, -belly, h.Bow), new Vector3(w, top, bow));
            Panel("Tail", new Vector3(-w, rampEnd, tail - skin), new Vector3(w, top, tail));
            Panel("Bulkhead port", new Vector3(-h.HalfWidth, h.Deck, h.Bulkhead - skin / 2f), new Vector3(-0.6f, h.Roof, h.Bulkhead + skin / 2f));
            Panel("Bulkhead starboard", new Vector3(0.6f, h.Deck, h.Bulkhead - skin / 2f), new Vector3(h.HalfWidth, h.Roof, h.Bulkhead + skin / 2f));

            ShipSeat Seat(string part, Vector3 at, Vector3 exit)
            {
                var seat = Child(go, part, at);
                seat.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.2f, 0.8f);
                seat.AddComponent<VattalusInteractable>().isSeat = true;
                var chair = seat.AddComponent<ShipSeat>();
                chair.CameraAnchor = Child(seat, "Camera anchor", new Vector3(0f, 1f, 0f)).transform;   // the eyes 1.6 m over the deck
                chair.ExitPoint = Child(seat, "Exit point", exit).transform;
                return chair;
            }
            var pilot = Seat("Pilot seat", new Vector3(0f, h.Deck + 0.6f, h.Pilot), new Vector3(0f, -0.55f, -1.15f));
            pilot.IsPilotSeat = true;
            for (var i = 0; i < h.Seats.Length; i++)
                Seat("Seat " + (i + 1), new Vector3(h.Seats[i].x, h.Deck + 0.6f, h.Seats[i].y), new Vector3(-Mathf.Sign(h.Seats[i].x), -0.55f, 0f));

            // Parts that open turn about their hinge: the ramp down to the ground, the door into the cockpit.
            ShipInteractable Opening(string part, Vector3 hinge, Vector3 rest, Vector3 size, Vector3 center, Vector3 turn, string open, string shut)
            {
                var moving = Child(go, part, hinge);
                moving.transform.localRotation = Quaternion.Euler(rest);
                Box<BoxCollider>(moving, size, center);
                var vattalus = moving.AddComponent<VattalusInteractable>();
                vattalus.activatedRotation = turn;
                vattalus.activateText = open;
                vattalus.deactivateText = shut;
                return moving.AddComponent<ShipInteractable>();
            }
            float lowered = Mathf.Asin(Mathf.Min(1f, (h.Deck + ship.GearClearance) / h.Ramp)) * Mathf.Rad2Deg;
            ship.Ramp = Opening("Ramp", new Vector3(0f, h.Deck, h.Hinge), new Vector3(closed, 0f, 0f), new Vector3(2f * h.HalfWidth, skin, h.Ramp),
                new Vector3(0f, -skin / 2f, -h.Ramp / 2f), new Vector3(-closed - lowered, 0f, 0f), "Lower ramp", "Raise ramp");
            Opening("Cockpit door", new Vector3(-0.6f, (h.Deck + h.Roof) / 2f, h.Bulkhead), Vector3.zero, new Vector3(1.2f, h.Roof - h.Deck, 0.1f),
                new Vector3(0.6f, 0f, 0f), new Vector3(0f, -90f, 0f), "Open door", "Close door");

            var sounds = Child(go, "EngineSounds");
            VattalusEngineSoundController Sound(string n) => Child(sounds, n).AddComponent<VattalusEngineSoundController>();
            var gear = new List<VattalusInteractable>();
            for (var i = 0; i < 3; i++) gear.Add(Child(go, "Landing gear " + i).AddComponent<VattalusInteractable>());
            Child(go, "Thruster").AddComponent<VattalusThrusterController>();

            Child(go, "Hold", new Vector3(0f, h.Deck, h.HoldZ)).AddComponent<CargoGrid>().Cells = h.Hold;
            var rack = Child(go, ShipController.CargoRackName);
            rack.SetActive(false);

            ship.Kind = kind;
            ship.PilotSeat = pilot;
            ship.Joystick = Child(pilot.gameObject, "Joystick").transform;
            ship.ThrottleControl = Child(pilot.gameObject, "Throttle").transform;
            ship.IdlingSound = Sound("Idling");
            ship.ThrustSound = Sound("Thrust");
            ship.RevThrustSound = Sound("RevThrust");
            ship.ManeuverSound = Sound("Maneuver");
            Sound("HyperspaceSoundController");
            ship.LandingGear = gear;
            return go;
        }

        /// <summary>The hyperspace tunnel the travel overlay shows: its shell and light.</summary>
        static GameObject Tunnel()
        {
            var go = EngineLoop.CreatePrefab("Hyperspace");
            var effect = go.AddComponent<HyperspaceEffectController>();
            effect.hyperspaceShellRenderer = Child(go, "Shell").AddComponent<MeshRenderer>();
            effect.hyperspaceShellRenderer.sharedMaterial = new Material((Shader)null) { name = "Hyperspace shell" };
            effect.hyperspaceLightSource = Child(go, "Light").AddComponent<Light>();
            return go;
        }

        /// <summary>A rock a resource node or a scattered boulder stands in: its model (a mesh the size of the rock, its
        /// material) and its collider.</summary>
        static GameObject Rock()
        {
            var go = EngineLoop.CreatePrefab("Rock");
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Rock", vertices = new[] { new Vector3(-0.8f, 0f, -0.8f), new Vector3(0.8f, 1.2f, 0.8f) } };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Rock" };
            Box<BoxCollider>(go, new Vector3(1.6f, 1.2f, 1.6f), new Vector3(0f, 0.6f, 0f));
            return go;
        }

        /// <summary>A landing zone's marker: a pad a ship lands on and a player walks on.</summary>
        static GameObject ZoneMarker()
        {
            var go = EngineLoop.CreatePrefab("ZoneMarker");
            Box<BoxCollider>(go, new Vector3(16f, 0.2f, 16f), new Vector3(0f, 0.1f, 0f));
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>A beacon post round a landing zone.</summary>
        static GameObject ZoneBeacon()
        {
            var go = EngineLoop.CreatePrefab("ZoneBeacon");
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>A scav camp: its guards (a spawn marker with its group), its cache (a container marker with its
        /// loot), which opens once the camp is cleared, and its supply crate, open and restocked every 5 minutes; and the
        /// optional pieces a camp may lack: cover either side and a second cache.</summary>
        static GameObject ScavCamp()
        {
            var go = EngineLoop.CreatePrefab("ScavCamp");
            var definition = go.AddComponent<LocationDefinition>();
            definition.Kind = LocationKind.ScavCamp;
            definition.Footprint = new LocationFootprint { Shape = FootprintShape.Circle, Radius = 20f, Blend = 8f };
            var guards = Child(go, "Guards", new Vector3(0f, 0f, 4f)).AddComponent<SpawnMarker>();
            guards.Id = "guards";
            guards.Group = Resources.Load<SpawnGroup>("Locations/ScavCampGuards");
            var cache = Child(go, "Cache", new Vector3(0f, 0f, -4f)).AddComponent<ContainerMarker>();
            cache.Id = "cache";
            cache.Loot = Resources.Load<LootTable>("Loot/ScavCache");
            var supply = Child(go, "Supply crate", new Vector3(-6f, 0f, -4f)).AddComponent<ContainerMarker>();
            supply.Id = "supply";
            supply.DisplayName = "Supply crate";
            supply.Loot = cache.Loot;
            supply.OpensWhenCleared = false;
            supply.RestockMinutes = 5f;

            // What not every camp has: cover on either side and a crate of spoils, each rolled per camp.
            void Optional(string id, Vector3 at, Vector3 size) =>
                Box<BoxCollider>(Child(go, id, at), size, new Vector3(0f, size.y / 2f, 0f)).gameObject.AddComponent<OptionalContent>().Id = id;
            Optional("cover-west", new Vector3(-12f, 0f, 0f), new Vector3(1f, 1.2f, 4f));
            Optional("cover-east", new Vector3(12f, 0f, 0f), new Vector3(1f, 1.2f, 4f));
            var crates = Child(go, "crates", new Vector3(6f, 0f, -8f));
            crates.AddComponent<OptionalContent>().Id = "crates";
            var spoils = Child(crates, "Crate").AddComponent<ContainerMarker>();
            spoils.Id = "crate";
            spoils.Loot = cache.Loot;
            return go;
        }

        /// <summary>A bunker's way in: the concrete block and, before its door, the boundary into the Bunker variant's
        /// instance (its interior, Dungeons/Bunker); a player stands outside 6 m north of the door, facing away.</summary>
        static GameObject BunkerEntrance()
        {
            var go = EngineLoop.CreatePrefab("BunkerEntrance");
            var definition = go.AddComponent<LocationDefinition>();
            definition.Kind = LocationKind.Dungeon;
            definition.Footprint = new LocationFootprint { Shape = FootprintShape.Circle, Radius = 12f, Blend = 6f };
            Box<BoxCollider>(Child(go, "Bunker"), new Vector3(6f, 3f, 5f), new Vector3(0f, 1.5f, -3.1f));
            var door = Child(go, "Door");
            var boundary = Child(door, "Boundary");
            Box<BoxCollider>(boundary, new Vector3(2.4f, 3f, 1.2f), new Vector3(0f, 1.25f, 0f)).isTrigger = true;
            boundary.AddComponent<InstanceBoundary>().Template = new InstanceTemplate
            {
                TemplateId = Dungeons.TemplateIdOf("Bunker"),
                Parts = { new InstancePart { PartId = Dungeons.PartId, Prefab = Resources.Load<GameObject>(Dungeons.ContentResourceOf("Bunker")) } },
            };
            var entrance = door.AddComponent<DungeonEntrance>();
            entrance.Style = DungeonStyle.Bunker;
            entrance.Boundary = boundary.GetComponent<InstanceBoundary>();
            return go;
        }

        /// <summary>The Bunker variant's interior: a walled hall south of the way in (arrivals stand at the origin, the
        /// way out 2.5 m north of it), a partition hiding the far end, its guards, its strongbox (open once they're
        /// down) and a supply crate, and a lamp.</summary>
        static GameObject BunkerInterior()
        {
            var go = EngineLoop.CreatePrefab("Bunker");
            var interior = go.AddComponent<DungeonInterior>();
            interior.Style = DungeonStyle.Bunker;
            interior.Rooms = 2;
            void Slab(string name, Vector3 size, Vector3 center) => Box<BoxCollider>(Child(go, name, center), size);
            Slab("Floor", new Vector3(16f, 1f, 44f), new Vector3(0f, -0.5f, -18f));
            Slab("West wall", new Vector3(0.5f, 4f, 44f), new Vector3(-8f, 2f, -18f));
            Slab("East wall", new Vector3(0.5f, 4f, 44f), new Vector3(8f, 2f, -18f));
            Slab("North wall", new Vector3(16f, 4f, 0.5f), new Vector3(0f, 2f, 4f));
            Slab("South wall", new Vector3(16f, 4f, 0.5f), new Vector3(0f, 2f, -40f));
            Slab("Partition", new Vector3(13f, 4f, 0.5f), new Vector3(-1.5f, 2f, -8f));
            var exit = Child(go, "Way out", new Vector3(0f, 0f, 2.5f));
            Box<BoxCollider>(exit, new Vector3(3f, 3f, 1f), new Vector3(0f, 1.25f, 0f)).isTrigger = true;
            exit.AddComponent<InstanceBoundary>();
            var guards = Child(go, "Guards", new Vector3(0f, 0f, -28f)).AddComponent<SpawnMarker>();
            guards.Id = "guards";
            guards.Group = Resources.Load<SpawnGroup>("Locations/ScavCampGuards");
            var strongbox = Child(go, "Strongbox", new Vector3(0f, 0f, -37f)).AddComponent<ContainerMarker>();
            strongbox.Id = "strongbox";
            strongbox.DisplayName = DungeonText.StrongboxName;
            strongbox.Loot = Resources.Load<LootTable>("Loot/ScavCache");
            var crate = Child(go, "Supply crate", new Vector3(5f, 0f, -4f)).AddComponent<ContainerMarker>();
            crate.Id = "crate";
            crate.DisplayName = "Supply crate";
            crate.Loot = strongbox.Loot;
            crate.OpensWhenCleared = false;
            Child(go, "Lamp", new Vector3(0f, 3.5f, -18f)).AddComponent<Light>();
            return go;
        }

        /// <summary>Frontier Town, the starting settlement: the vendor, the job board, the Fabricator, the crate
        /// dispenser with a button per size, a cargo grid on the ground, four public pads with their call buttons, a parking pad,
        /// spawn points and its landing zone (no marker), on flat streets at y 0.</summary>
        static GameObject FrontierTown()
        {
            var go = EngineLoop.CreatePrefab("FrontierTown");
            var definition = go.AddComponent<LocationDefinition>();
            definition.Kind = LocationKind.Settlement;
            definition.Footprint = new LocationFootprint { Shape = FootprintShape.Circle, Radius = 90f, Blend = 20f, ClaimRadius = 110f };
            definition.Zone = new LocationZone { Enabled = true, Offset = new Vector2(0f, 70f), Footprint = LocationFootprint.Circle(15f, 5f, 0f) };

            var stand = Child(go, "Vendor", new Vector3(12f, 0f, 0f));
            Box<BoxCollider>(stand, new Vector3(2f, 2f, 1f), new Vector3(0f, 1f, 0f));
            var vendor = stand.AddComponent<Vendor>();
            vendor.TradeSpot = Child(stand, "Trade spot", new Vector3(-1.5f, 0f, 0f)).transform;
            vendor.SellPad = Child(stand, "Sell pad", new Vector3(-1.5f, 0f, 4f)).transform;
            stand.AddComponent<VendorKiosk>().Vendor = vendor;

            var boardObject = Child(go, "Job board", new Vector3(-12f, 0f, 0f));
            Box<BoxCollider>(boardObject, new Vector3(2f, 2f, 0.3f), new Vector3(0f, 1f, 0f));
            var board = boardObject.AddComponent<JobBoard>();
            board.UseSpot = Child(boardObject, "Use spot", new Vector3(1.5f, 0f, 0f)).transform;
            board.DeliveryPad = Child(go, "Delivery pad", new Vector3(-12f, 0f, 6f)).transform;
            boardObject.AddComponent<JobBoardKiosk>().Board = board;

            var bench = Child(go, "Fabricator", new Vector3(0f, 0f, 12f));
            Box<BoxCollider>(bench, new Vector3(2f, 2f, 1f), new Vector3(0f, 1f, 0f));
            var fabricator = bench.AddComponent<Fabricator>();
            fabricator.UseSpot = Child(bench, "Use spot", new Vector3(0f, 0f, -1.5f)).transform;
            bench.AddComponent<FabricatorKiosk>().Fabricator = fabricator;

            var dispenserObject = Child(go, "Crate dispenser", new Vector3(0f, 0f, -12f));
            var dispenser = dispenserObject.AddComponent<CrateDispenser>();
            dispenser.DropSpot = Child(dispenserObject, "Drop spot", new Vector3(0f, 0f, -3f)).transform;
            var sizes = new[] { CrateSize.One, CrateSize.Two, CrateSize.Four, CrateSize.Eight };
            for (var i = 0; i < sizes.Length; i++)
            {
                var button = Child(dispenserObject, "Button " + (int)sizes[i], new Vector3(-1.5f + i, 1.5f, 0f));
                Box<BoxCollider>(button, new Vector3(0.4f, 0.4f, 0.2f));
                var press = button.AddComponent<CrateDispenserButton>();
                press.Dispenser = dispenser;
                press.Size = sizes[i];
            }

            // Beside the dispenser, within the tractor's reach of its drop spot, its rim (-z) toward the pads.
            var yard = Child(go, "Cargo grid", new Vector3(6f, 0f, -16f));
            yard.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var ground = yard.AddComponent<CargoGrid>();
            ground.Cells = new Vector3Int(4, 2, 4);
            ground.LocalId = "town-ground-1";

            var pads = new[] { new Vector3(40f, 0f, 40f), new Vector3(-40f, 0f, 40f), new Vector3(40f, 0f, -40f), new Vector3(-40f, 0f, -40f) };
            for (var i = 0; i < pads.Length; i++)
            {
                var padObject = Child(go, "Pad " + (i + 1), pads[i]);
                var pad = padObject.AddComponent<ShipPad>();
                pad.PadId = (i + 1).ToString();
                pad.VolumeHalfExtents = new Vector3(15f, 8f, 22f);
                pad.MaxShipSize = i == 0 ? ShipSize.Small : ShipSize.Large;
                var terminal = Child(go, "Pad " + (i + 1) + " button", pads[i] + new Vector3(pads[i].x > 0 ? -17f : 17f, 1.2f, 0f));
                Box<BoxCollider>(terminal, new Vector3(0.8f, 1.1f, 0.8f));
                terminal.AddComponent<ShipPadButton>().Pad = pad;
            }

            // A parking pad with no call button, where the ship director parks an unowned ship at start.
            var parking = Child(go, "Pad 5", new Vector3(-70f, 0f, 0f)).AddComponent<ShipPad>();
            parking.PadId = "5";
            parking.ParkShipOnStart = true;

            Child(go, "Spawn A", new Vector3(3f, 0f, 3f)).AddComponent<SpawnPoint>();
            Child(go, "Spawn B", new Vector3(-3f, 0f, 3f)).AddComponent<SpawnPoint>();
            return go;
        }

        public const int PawnLayer = 8, VehicleLayer = 9;
    }
}
