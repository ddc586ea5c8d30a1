// Stand-in for the game's server side as the client sees it: it takes the chat-message entities the
// plug-in creates in the client's world and answers with server chat-message entities. A chat
// command with no handler is answered as the server's command framework answers it.
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace StandIn
{
    public sealed class GameServer
    {
        /// <summary>How the server answers the link's hello: with a token, not at all, or as a server without the command.</summary>
        public enum Hello { Token, Silent, Missing }

        /// <summary>The character the server keeps, and the link's gate that serves it; null without a state file.</summary>
        public CharacterState State { get; }
        public Gate Gate { get; }
        public ChatFeed Feed { get; }

        /// <param name="secretsFile">The chat feed's key, the plug-in's secrets.json.</param>
        public GameServer(string stateFile = null, Hello hello = Hello.Token, string secretsFile = null)
        {
            if (stateFile != null)
            {
                State = new CharacterState(stateFile);
                Gate = new Gate(State);
                State.Changed += sections => { if (sections.Contains("fam")) _famChanged = true; };
            }
            if (State != null && secretsFile != null)
            {
                Feed = new ChatFeed(State, secretsFile);
                Feed.AddCommands(this);
                Chat += Feed.OnChat;
            }
            if (hello != Hello.Missing) Commands[".qualenia"] = (client, line) => Qualenia(client, line, hello);
        }

        void Qualenia(GameClient client, string line, Hello hello)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1 && words[1] == "hello" && hello == Hello.Token && Gate != null)
                Say(client, "qualenia:token " + Gate.Token);
            else if (words.Length > 1 && words[1] == "exostat" && Feed != null)
                Feed.ExoStat(client, line);
        }

        /// <summary>The chat commands the server knows, by their first word; each gets the whole line.</summary>
        public readonly Dictionary<string, Action<GameClient, string>> Commands = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every chat line the client sent, with its type, oldest first (lock it to read).</summary>
        public readonly List<(ChatMessageType Type, string Text)> Received = new();

        /// <summary>Lines that are not commands (a signed registration, say).</summary>
        public event Action<GameClient, ChatMessageType, string> Chat;

        public void Attach(GameClient client)
        {
            client.AfterFrame += Serve;
            client.SessionStarting += Replicate;
        }

        volatile bool _famChanged;

        /// <summary>The bound familiar following the character while it is out, with its health from the state; redone
        /// whenever the fam section changes.</summary>
        void Follow(GameClient client)
        {
            var em = client.World.EntityManager;
            var followers = em.AddBuffer<ProjectM.FollowerBuffer>(client.Character);
            for (var i = 0; i < followers.Length; i++) em.DestroyEntity(followers[i].Entity._Entity);
            followers.Clear();
            float hp;
            lock (State)
            {
                var fam = State["fam"];
                if (fam?["g"] == null || fam["live"]?.GetValue<bool>() == false) return;
                hp = CharacterState.Int(fam["st"]?["hp"], 100);
            }
            var follower = em.CreateEntity(new ComponentType(typeof(ProjectM.Health)));
            em.SetComponentData(follower, new ProjectM.Health { Value = hp, MaxHealth = new ProjectM.ModifiableFloat(hp) });
            followers.Add(new ProjectM.FollowerBuffer { Entity = new ProjectM.NetworkedEntity(follower) });
        }

        /// <summary>The server's entities the client sees around its character: the bound familiar following it, and the
        /// ability bar's groups with their charges and cooldowns (the Shift spell in slot 3).</summary>
        void Replicate(GameClient client)
        {
            if (State == null) return;
            var em = client.World.EntityManager;
            Follow(client);
            var slots = em.AddBuffer<ProjectM.AbilityGroupSlotBuffer>(client.Character);
            for (var i = 0; i < 4; i++)
            {
                var spell = i == 3 ? CharacterState.Int(State["char"]?["sft"]?["g"]) : 100 + i;
                var state = em.CreateEntity(new ComponentType(typeof(ProjectM.AbilityCooldownState)), new ComponentType(typeof(ProjectM.AbilityCooldownData)));
                em.SetComponentData(state, new ProjectM.AbilityCooldownState { CurrentCooldown = 8f });
                em.SetComponentData(state, new ProjectM.AbilityCooldownData { Cooldown = new ProjectM.ModifiableFloat(8f) });
                var group = em.CreateEntity(new ComponentType(typeof(Stunlock.Core.PrefabGUID)), new ComponentType(typeof(ProjectM.AbilityChargesData)), new ComponentType(typeof(ProjectM.AbilityChargesState)));
                em.SetComponentData(group, new Stunlock.Core.PrefabGUID(spell));
                em.SetComponentData(group, new ProjectM.AbilityChargesData { MaxCharges = 2 });
                em.SetComponentData(group, new ProjectM.AbilityChargesState { CurrentCharges = 2 });
                em.AddBuffer<ProjectM.AbilityStateBuffer>(group).Add(new ProjectM.AbilityStateBuffer { StateEntity = new ProjectM.NetworkedEntity(state) });
                var slot = em.CreateEntity(new ComponentType(typeof(ProjectM.AbilityGroupSlot)));
                em.SetComponentData(slot, new ProjectM.AbilityGroupSlot
                {
                    GroupGuid = new ProjectM.ModifiablePrefabGUID { _Value = new Stunlock.Core.PrefabGUID(spell) },
                    StateEntity = new ProjectM.NetworkedEntity(group),
                });
                slots.Add(new ProjectM.AbilityGroupSlotBuffer { GroupSlotEntity = new ProjectM.NetworkedEntity(slot), BaseAbilityGroupOnSlot = new Stunlock.Core.PrefabGUID(spell) });
            }
        }

        void Serve(GameClient client)
        {
            if (client.World is not { IsCreated: true } world) return;
            if (_famChanged) { _famChanged = false; Follow(client); }
            Feed?.Tick(client);
            var em = world.EntityManager;
            var events = em.CreateEntityQuery(new ComponentType(typeof(ChatMessageEvent))).ToEntityArray(Allocator.Temp);
            for (var i = 0; i < events.Length; i++)
            {
                var e = events[i];
                unsafe
                {
                    var message = *(ChatMessageEvent*)em.GetComponentDataRawRO(e, new ComponentType(typeof(ChatMessageEvent)).TypeIndex);
                    em.DestroyEntity(e);
                    var text = message.MessageText.Value;
                    lock (Received) Received.Add((message.MessageType, text));
                    if (!text.StartsWith('.')) { Chat?.Invoke(client, message.MessageType, text); continue; }
                    var word = text.Split(' ', 2)[0];
                    if (Commands.TryGetValue(word, out var handle)) handle(client, text);
                    else Say(client, $"Command not found: {text}");
                }
            }
        }

        /// <summary>A System chat message from the server, as the client receives it.</summary>
        public static void Say(GameClient client, string text)
        {
            var em = client.World.EntityManager;
            var e = em.CreateEntity(new ComponentType(typeof(ChatMessageServerEvent)));
            em.SetComponentData(e, new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = text });
        }
    }
}
