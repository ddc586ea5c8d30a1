// Stand-in for the V Rising game client: the loader's load of the plug-in, the client world with the
// local user and character, the frames (the systems the patches target, MonoBehaviour.Update, time),
// the session's events (HUD awake, font, game and escape menus, leaving, quit), the player's input
// (click, type, mouse) and the screen: the active UI tree printed as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StandIn
{
    public sealed class GameClient : IDisposable
    {
        const float FrameSeconds = 1f / 30f;

        readonly object _gate = new();
        readonly Thread _loop;
        readonly DateTime _started = DateTime.UtcNow;
        volatile bool _running = true;
        Vector2 _pointer;
        bool _down;

        /// <summary>The plug-ins loaded, by GUID.</summary>
        public Dictionary<string, BasePlugin> Plugins { get; } = new();
        public World World { get; private set; }
        public Entity User { get; private set; }
        public Entity Character { get; private set; }
        public ulong PlatformId { get; }

        /// <summary>Called on the frame thread after each frame: the server side's turn.</summary>
        public event Action<GameClient> AfterFrame;

        /// <summary>Called when a session's world is made, before the HUD wakes: the server side fills it.</summary>
        public event Action<GameClient> SessionStarting;

        readonly TMP_FontAsset _font = new() { name = "Game Font" };
        readonly Material _fontMaterial = new() { name = "Game Font Material" };
        UICanvasBase _hud;
        GameObject _gameMenu;
        EscapeMenuView _escape;
        readonly List<GameObject> _sessionObjects = new();

        readonly System.Text.Json.Nodes.JsonObject _gameData;

        /// <param name="bepInExRoot">The loader's folder: config/ and plugins/ go under it.</param>
        /// <param name="productName">The executable's name: VRising for the client, VRisingServer for a server.</param>
        /// <param name="gameDataFile">The game's data: names of units, items and abilities, and recipes (stubs/gamedata.json).</param>
        public GameClient(string bepInExRoot, string productName = "VRising", ulong platformId = 76561198000000001, string gameDataFile = null)
        {
            _gameData = gameDataFile == null ? new() : System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(gameDataFile)).AsObject();
            Paths.SetRoot(bepInExRoot);
            Application.productName = productName;
            Mouse.current = new Mouse();
            PlatformId = platformId;
            _loop = new Thread(Loop) { IsBackground = true, Name = "game frames" };
        }

        /// <summary>The loader's part: each [BepInPlugin] type of the assembly is made, listed and loaded.</summary>
        public void Load(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                Plugins[meta.GUID] = plugin;
                IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo();
                plugin.Load();
            }
        }

        /// <summary>The main menu: its version label starts, with the game's font on its text.</summary>
        public void MainMenu() => Do(() =>
        {
            var label = new GameObject("VersionString");
            var text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(label.transform, false);
            text.font = _font;
            text.fontSharedMaterial = _fontMaterial;
            label.AddComponent<VersionString>().Start();
            _sessionObjects.Add(label);
        });

        /// <summary>Starts the frames on their own thread.</summary>
        public void Run() => _loop.Start();

        /// <summary>Runs an action on the frame thread between two frames and waits for it.</summary>
        public T Do<T>(Func<T> action)
        {
            lock (_gate) return action();
        }

        public void Do(Action action)
        {
            lock (_gate) action();
        }

        /// <summary>Joins a server: the client world with its systems, the local user and character, then the HUD.</summary>
        public void JoinSession() => Do(() =>
        {
            World = new World("Client_" + Guid.NewGuid().ToString("N")[..6]);
            foreach (var system in new ComponentSystemBase[] { new InputActionSystem(), new GameplayInputSystem(), new CommonClientDataSystem(),
                         new ClientChatSystem(), new GameDataSystem(), new ClientScriptMapper(), new UICanvasSystem() })
                World.AddSystem(system);
            var em = World.EntityManager;
            User = em.CreateEntity(new ComponentType(typeof(ProjectM.Network.User)), new ComponentType(typeof(LocalUser)), new ComponentType(typeof(NetworkId)));
            em.SetComponentData(User, new ProjectM.Network.User { PlatformId = PlatformId });
            em.SetComponentData(User, new NetworkId { Normal = User.Index });
            Character = em.CreateEntity(new ComponentType(typeof(LocalCharacter)), new ComponentType(typeof(Equipment)), new ComponentType(typeof(Health)));
            em.SetComponentData(Character, new Health { Value = 500, MaxHealth = new ModifiableFloat(500) });
            LoadGameData(em);
            var actions = World.GetExistingSystemManaged<InputActionSystem>();
            var map = new InputActionMap();
            actions._ButtonInputActions[new InputAction("Primary", map, "<Mouse>/leftButton")] = ButtonInputAction.Primary;
            actions._ButtonInputActions[new InputAction("Ability4", map, "<Keyboard>/shift", "<Gamepad>/leftShoulder")] = ButtonInputAction.Ability4;
            SessionStarting?.Invoke(this);

            var canvas = new GameObject("HUDCanvas");
            _hud = canvas.AddComponent<UICanvasBase>();
            _hud.HUDMenuParent = new GameObject("HUDMenuParent").transform;
            _hud.HUDMenuParent.SetParent(canvas.transform, false);
            _escape = null;
            _sessionObjects.Add(canvas);
            var entry = new GameObject("CharacterHUDEntry").AddComponent<CharacterHUDEntry>();
            entry.transform.SetParent(canvas.transform, false);
            entry.Awake();
        });

        /// <summary>The game's data: names and icons in the data registry and text table, recipes as prefab entities.</summary>
        void LoadGameData(EntityManager em)
        {
            var registry = World.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry;
            foreach (var (kind, table) in _gameData.Where(kv => kv.Value is System.Text.Json.Nodes.JsonObject).Select(kv => (kv.Key, (System.Text.Json.Nodes.JsonObject)kv.Value)))
                foreach (var (key, value) in table)
                {
                    var guid = new PrefabGUID(int.Parse(key));
                    var text = new Stunlock.Localization.LocalizationKey(kind + ":" + key);
                    switch (kind)
                    {
                        case "units":
                            Stunlock.Localization.Localization.Table[kind + ":" + key] = value.GetValue<string>();
                            registry.Register(guid, new ManagedCharacterHUD { Name = text });
                            break;
                        case "items":
                        case "abilities":
                            Stunlock.Localization.Localization.Table[kind + ":" + key] = value.GetValue<string>();
                            registry.Register(guid, new ManagedItemData { Name = text, Icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f) });
                            break;
                        case "recipes":
                            var recipe = em.CreateEntity(new ComponentType(typeof(PrefabGUID)));
                            em.SetComponentData(recipe, guid);
                            em.AddBuffer<RecipeRequirementBuffer>(recipe).Add(new RecipeRequirementBuffer
                            {
                                Guid = new PrefabGUID(int.Parse(value["item"].GetValue<string>())), Amount = value["amount"].GetValue<int>(),
                            });
                            break;
                    }
                }
        }

        /// <summary>The recipes' requirements, as the crafting station lists them.</summary>
        public string Recipes() => Do(() =>
        {
            if (World == null) return "";
            var em = World.EntityManager;
            var lines = new StringBuilder();
            var recipes = em.CreateEntityQuery(new ComponentType(typeof(PrefabGUID))).ToEntityArray(Unity.Collections.Allocator.Temp);
            for (var i = 0; i < recipes.Length; i++)
                if (em.TryGetBuffer<RecipeRequirementBuffer>(recipes[i], out var needs))
                    for (var n = 0; n < needs.Length; n++)
                        lines.AppendLine($"recipe {em.GetComponentData<PrefabGUID>(recipes[i]).GuidHash}: {needs[n].Amount} x {needs[n].Guid.GuidHash}");
            return lines.ToString();
        });

        /// <summary>The player uses the ability of a bar slot: a charge goes, and its cooldown starts.</summary>
        public void UseAbility(int slot) => Do(() =>
        {
            var em = World.EntityManager;
            if (!em.TryGetBuffer<AbilityGroupSlotBuffer>(Character, out var slots) || slots.Length <= slot) return;
            var group = em.GetComponentData<AbilityGroupSlot>(slots[slot].GroupSlotEntity._Entity).StateEntity._Entity;
            var charges = em.GetComponentData<AbilityChargesState>(group);
            if (charges.CurrentCharges <= 0) return;
            charges.CurrentCharges--;
            em.SetComponentData(group, charges);
            var state = em.GetBuffer<AbilityStateBuffer>(group)[0].StateEntity._Entity;
            var cooldown = em.GetComponentData<AbilityCooldownState>(state);
            cooldown.CooldownEndTime = ServerSeconds + cooldown.CurrentCooldown;
            em.SetComponentData(state, cooldown);
        });

        double ServerSeconds => (DateTime.UtcNow - _started).TotalSeconds;

        /// <summary>Whether gameplay input is blocked, and the Shift spell's bindings.</summary>
        public string InputState() => Do(() =>
        {
            var actions = World?.GetExistingSystemManaged<InputActionSystem>();
            if (actions == null) return "no session";
            var shift = actions._ButtonInputActions.First(kv => kv.Value == ButtonInputAction.Ability4).Key;
            return $"gameplay input: {(actions.Blocked ? "blocked" : "free")}; Ability4: {string.Join(", ", shift.bindings.Select(b => b.path))}";
        });

        /// <summary>Opens or closes a game menu under the HUD's menu parent (the inventory, the map...).</summary>
        public void ToggleGameMenu() => Do(() =>
        {
            if (_hud == null) return;
            if (_gameMenu == null)
            {
                _gameMenu = new GameObject("GameMenu");
                _gameMenu.transform.SetParent(_hud.HUDMenuParent, false);
            }
            else _gameMenu.SetActive(!_gameMenu.activeSelf);
        });

        /// <summary>Leaves the session from the escape menu: the menu is destroyed, then the world.</summary>
        public void LeaveSession() => Do(() =>
        {
            if (World == null) return;
            _escape ??= new GameObject("EscapeMenu").AddComponent<EscapeMenuView>();
            _escape.OnDestroy();
            UnityEngine.Object.Destroy(_escape.gameObject);
            EndWorld();
        });

        /// <summary>The world goes away without the escape menu (a disconnect).</summary>
        public void DisposeWorld() => Do(EndWorld);

        void EndWorld()
        {
            World?.Dispose();
            World = null;
            foreach (var go in _sessionObjects) UnityEngine.Object.Destroy(go);
            _sessionObjects.Clear();
            _hud = null;
            _gameMenu = null;
        }

        /// <summary>The chat box's lines this session.</summary>
        public string[] Chat() => Do(() => World?.GetExistingSystemManaged<ClientChatSystem>()?.Shown.ToArray() ?? Array.Empty<string>());

        /// <summary>The loader unloads the plug-ins.</summary>
        public void Unload() => Do(() => { foreach (var p in Plugins.Values) p.Unload(); });

        /// <summary>The game quits.</summary>
        public void Quit()
        {
            Do(Application.Quit);
            Dispose();
        }

        public void Dispose()
        {
            _running = false;
            if (_loop.IsAlive) _loop.Join(2000);
        }

        void Loop()
        {
            while (_running)
            {
                Do(Frame);
                Thread.Sleep((int)(FrameSeconds * 1000));
            }
        }

        /// <summary>One frame: time, the mouse, every active MonoBehaviour's Update, then the systems the patches target.</summary>
        public void Frame()
        {
            var now = (float)(DateTime.UtcNow - _started).TotalSeconds;
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Time.frameCount++;
            Mouse.current.Set(_pointer, _down);
            foreach (var behaviour in GameObject.Live.ToArray()
                         .Where(g => !g.Destroyed && g.activeInHierarchy)
                         .SelectMany(g => g.Components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToArray())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes)?.Invoke(behaviour, null);
            if (World is { IsCreated: true } world)
            {
                var time = world.GetExistingSystemManaged<ClientScriptMapper>()?._ClientGameManager;
                if (time != null) time.ServerTime = new ServerTime { TimeOnServer = ServerSeconds };
                RechargeAbilities(world.EntityManager);
                world.GetExistingSystemManaged<CommonClientDataSystem>()?.OnUpdate();
                world.GetExistingSystemManaged<GameplayInputSystem>()?.OnUpdate();
                if (World != null && _hud != null) world.GetExistingSystemManaged<UICanvasSystem>()?.UpdateHideIfDisabled(_hud);
                if (World != null) world.GetExistingSystemManaged<ClientChatSystem>()?.OnUpdate();
            }
            AfterFrame?.Invoke(this);
        }

        /// <summary>A spent charge comes back once its cooldown has run out.</summary>
        void RechargeAbilities(EntityManager em)
        {
            if (!em.TryGetBuffer<AbilityGroupSlotBuffer>(Character, out var slots)) return;
            for (var i = 0; i < slots.Length; i++)
            {
                var slot = slots[i].GroupSlotEntity._Entity;
                if (!em.Exists(slot)) continue;
                var group = em.GetComponentData<AbilityGroupSlot>(slot).StateEntity._Entity;
                if (!em.Exists(group) || !em.TryGetBuffer<AbilityStateBuffer>(group, out var states) || states.Length == 0) continue;
                var charges = em.GetComponentData<AbilityChargesState>(group);
                var max = em.GetComponentData<AbilityChargesData>(group).MaxCharges;
                var cooldown = em.GetComponentData<AbilityCooldownState>(states[0].StateEntity._Entity);
                if (charges.CurrentCharges >= max || ServerSeconds < cooldown.CooldownEndTime) continue;
                charges.CurrentCharges++;
                em.SetComponentData(group, charges);
                if (charges.CurrentCharges < max)
                {
                    cooldown.CooldownEndTime = ServerSeconds + cooldown.CurrentCooldown;
                    em.SetComponentData(states[0].StateEntity._Entity, cooldown);
                }
            }
        }

        // ---- the player's input

        public void MoveMouse(float x, float y) => Do(() => _pointer = new Vector2(x, y));
        public void Press() => Do(() => _down = true);
        public void Release() => Do(() => _down = false);

        /// <summary>Clicks the numbered control of the screen.</summary>
        public bool Click(int index) => Do(() =>
        {
            var control = Controls().ElementAtOrDefault(index);
            switch (control)
            {
                case Button b when b.interactable:
                    var triggers = b.gameObject.Components.OfType<EventTrigger>().ToList();
                    foreach (var e in triggers.SelectMany(t => t.triggers).Where(e => e.eventID == EventTriggerType.PointerClick))
                        e.callback.Invoke(new PointerEventData { button = PointerEventData.InputButton.Left });
                    if (triggers.Count == 0) b.onClick.Invoke();
                    return true;
                case TMP_InputField f:
                    Focus(f);
                    return true;
                default:
                    return false;
            }
        });

        /// <summary>Focuses the numbered field and types into it, replacing its text.</summary>
        public bool Type(int index, string text) => Do(() =>
        {
            if (Controls().ElementAtOrDefault(index) is not TMP_InputField field) return false;
            Focus(field);
            field.text = text;
            return true;
        });

        static void Focus(TMP_InputField field)
        {
            foreach (var other in GameObject.Live.SelectMany(g => g.Components.OfType<TMP_InputField>())) other.DeactivateInputField();
            field.ActivateInputField();
        }

        /// <summary>Clicks nothing: any focused field lets go.</summary>
        public void Unfocus() => Do(() =>
        {
            foreach (var field in GameObject.Live.SelectMany(g => g.Components.OfType<TMP_InputField>())) field.DeactivateInputField();
        });

        // ---- the screen

        static IEnumerable<GameObject> Roots() =>
            GameObject.Live.Where(g => !g.Destroyed && g.transform.parent == null && g.activeSelf);

        /// <summary>The clickable controls and fields in screen order: the indexes the screen prints.</summary>
        List<Selectable> Controls()
        {
            var found = new List<Selectable>();
            foreach (var root in Roots()) Walk(root, 0, null, found);
            return found;
        }

        /// <summary>The active UI tree as text: one line a text, "[n] label" a button, "[n] [text|placeholder]" a field.</summary>
        public string Screen() => Do(() =>
        {
            var sb = new StringBuilder();
            var controls = new List<Selectable>();
            foreach (var root in Roots())
            {
                var font = root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => Plain(t.text).Length > 0)?.font;
                if (font == null && root.GetComponentsInChildren<Selectable>().Length == 0) continue;
                sb.Append("== ").Append(root.name).Append(" (font: ").Append(font?.name ?? "none").AppendLine(")");
                Walk(root, 1, sb, controls);
            }
            return sb.ToString();
        });

        static readonly Regex Markup = new("<[^>]*>");

        static string Plain(string text) => Markup.Replace(text ?? "", "").Replace('\n', ' ').Trim();

        /// <summary>Whether the player sees a text: neither its colour nor a canvas group over it is fully transparent.</summary>
        static bool Seen(TMP_Text text)
        {
            if (text.color.a <= 0f) return false;
            for (var t = text.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<CanvasGroup>() is { alpha: <= 0f }) return false;
            return true;
        }

        static void Walk(GameObject go, int depth, StringBuilder sb, List<Selectable> controls)
        {
            if (!go.activeSelf) return;
            var field = go.GetComponent<TMP_InputField>();
            var button = field == null ? go.GetComponent<Button>() : null;
            if (field != null)
            {
                controls.Add(field);
                var shown = field.text.Length > 0 ? field.text : Plain((field.placeholder as TMP_Text)?.text);
                sb?.Append(' ', depth * 2).Append('[').Append(controls.Count - 1).Append("] [").Append(shown).Append(field.isFocused ? "|" : "").AppendLine("]");
                return;
            }
            if (button != null)
            {
                controls.Add(button);
                var label = string.Join(" ", go.GetComponentsInChildren<TMP_Text>().Where(Seen).Select(t => Plain(t.text)).Where(t => t.Length > 0));
                sb?.Append(' ', depth * 2).Append('[').Append(controls.Count - 1).Append("] ").Append(label.Length > 0 ? label : go.name)
                    .AppendLine(button.interactable ? "" : " (disabled)");
                depth++;
                foreach (var child in go.transform.Children.ToArray())
                    if (child.gameObject.GetComponentsInChildren<Selectable>().Length > 0) Walk(child.gameObject, depth, sb, controls);
                return;
            }
            var text = go.GetComponent<TMP_Text>();
            if (text != null && Plain(text.text).Length > 0 && Seen(text))
            {
                sb?.Append(' ', depth * 2).AppendLine(Plain(text.text));
                depth++;
            }
            foreach (var child in go.transform.Children.ToArray()) Walk(child.gameObject, depth, sb, controls);
        }
    }
}
