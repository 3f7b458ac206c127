// Stand-in for Photon PUN 2 (Photon.Pun), Photon Realtime (Photon.Realtime) and the Photon client library
// (ExitGames.Client.Photon): one room. Alone it is a room of one where the local player is the master client;
// joined through PhotonRelay (a small relay on 127.0.0.1) several host processes share it: events and player
// custom properties travel between them. Incoming traffic and RaiseEvent's deliveries are handed out on the
// main thread by PhotonHandler, a component the frame loop runs, so they arrive through the next frame.
// Only the members BingBongAI, the game stand-in and the host example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
        public int Sender { get; internal set; }
    }

    // Everything is sent reliably (in order, over TCP to the relay).
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public int[] TargetActors { get; set; }
        public ReceiverGroup Receivers { get; set; }
    }

    public class Player
    {
        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges the values in at once here and sends them to the other games in the room.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            PhotonNetwork.SendProperties(this, propertiesToSet);
            return true;
        }
    }

    public class Room
    {
        public Player GetPlayer(int id) => PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == id);
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        static readonly SortedDictionary<int, Player> s_players = new SortedDictionary<int, Player>();
        static readonly ConcurrentQueue<Action> s_inbox = new ConcurrentQueue<Action>();
        static Stream s_relay;
        static readonly object s_sendLock = new object();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player[] PlayerList => s_players.Values.ToArray();
        // The longest-present player (lowest actor number) is the master, as when the first one leaves.
        public static Player MasterClient => s_players.Values.FirstOrDefault();

        /// <summary>
        /// Host entry: enters the room as <paramref name="nickName"/>. Port 0 = a room of one; otherwise the
        /// room of the relay on 127.0.0.1:port, which the first game to come starts inside itself.
        /// </summary>
        public static void JoinLocalRoom(string nickName, int relayPort = 0)
        {
            if (InRoom) return;
            int actor = 1;
            if (relayPort > 0)
            {
                var tcp = ConnectOrHost(relayPort);
                tcp.NoDelay = true;
                s_relay = tcp.GetStream();
                Wire.Send(s_relay, w => { w.Write(Wire.Hello); w.Write(nickName ?? ""); });
                var welcome = new BinaryReader(new MemoryStream(Wire.Receive(s_relay)));
                welcome.ReadByte();
                actor = welcome.ReadInt32();
                for (int n = welcome.ReadInt32(); n > 0; n--)
                {
                    var other = new Player(welcome.ReadInt32(), welcome.ReadString(), false);
                    s_players[other.ActorNumber] = other;
                }
                var reader = new Thread(() => Listen(s_relay)) { IsBackground = true, Name = "Photon relay" };
                reader.Start();
            }
            LocalPlayer = new Player(actor, nickName, true);
            s_players[actor] = LocalPlayer;
            CurrentRoom = new Room();
            var handler = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(handler);
            handler.AddComponent<PhotonHandler>();
        }

        static TcpClient ConnectOrHost(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return new TcpClient("127.0.0.1", port); }
                catch (SocketException) when (attempt < 20)
                {
                    // Nobody serves this room yet: this game hosts the relay (another may win the race; then retry).
                    try { PhotonRelay.Start(port); } catch (SocketException) { Thread.Sleep(100); }
                }
            }
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int[] targets = raiseEventOptions?.TargetActors;
            int sender = LocalPlayer.ActorNumber;
            // Only an event addressed to this game's own actor comes back to it; Others never does.
            if (targets != null && targets.Contains(sender))
            {
                var copy = Wire.Copy(eventContent);
                s_inbox.Enqueue(() => NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = copy, Sender = sender }));
            }
            if (s_relay != null && (targets == null || targets.Any(t => t != sender)))
                Send(w =>
                {
                    w.Write(Wire.Event);
                    w.Write(targets?.Length ?? -1);
                    foreach (int t in targets ?? Array.Empty<int>()) w.Write(t);
                    w.Write(eventCode);
                    Wire.Write(w, eventContent);
                });
            return true;
        }

        internal static void SendProperties(Player player, Hashtable changes)
        {
            if (s_relay != null)
                Send(w => { w.Write(Wire.Props); w.Write(player.ActorNumber); Wire.Write(w, changes); });
        }

        static void Send(Action<BinaryWriter> write)
        {
            try { lock (s_sendLock) Wire.Send(s_relay, write); }
            catch (IOException) { } // the relay is gone; Listen empties the room
        }

        // Reader thread: each message from the relay becomes an action for the main thread.
        static void Listen(Stream relay)
        {
            try
            {
                while (true)
                {
                    var r = new BinaryReader(new MemoryStream(Wire.Receive(relay)));
                    byte kind = r.ReadByte();
                    int actor = r.ReadInt32();
                    if (kind == Wire.Join)
                    {
                        var joined = new Player(actor, r.ReadString(), false);
                        s_inbox.Enqueue(() => s_players[actor] = joined);
                    }
                    else if (kind == Wire.Leave) s_inbox.Enqueue(() => s_players.Remove(actor));
                    else if (kind == Wire.Props)
                    {
                        int about = r.ReadInt32();
                        var changes = (Hashtable)Wire.Read(r);
                        s_inbox.Enqueue(() =>
                        {
                            if (!s_players.TryGetValue(about, out Player p)) return;
                            foreach (var pair in changes) p.CustomProperties[pair.Key] = pair.Value;
                        });
                    }
                    else if (kind == Wire.Event)
                    {
                        byte code = r.ReadByte();
                        object content = Wire.Read(r);
                        s_inbox.Enqueue(() => NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = actor }));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
            {
                // The relay (and with it the room's other games) is gone: this game is alone now.
                s_inbox.Enqueue(() =>
                {
                    foreach (int other in s_players.Keys.Where(a => a != LocalPlayer.ActorNumber).ToList()) s_players.Remove(other);
                });
            }
        }

        internal static void Dispatch()
        {
            while (s_inbox.TryDequeue(out Action next)) next();
        }
    }

    /// <summary>Hands the room's traffic out on the main thread once a frame.</summary>
    internal class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.Dispatch();
    }

    /// <summary>A networked object's identity: its owner, and RPCs to its components.</summary>
    public class PhotonView : MonoBehaviour
    {
        Player _owner;

        // Objects made by this game belong to its player unless the game says otherwise.
        public Player Owner { get => _owner ?? PhotonNetwork.LocalPlayer; set => _owner = value; }

        /// <summary>Runs the named method on this object's components, here (other games have no copy of the object).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var component in GetComponents<MonoBehaviour>())
                foreach (var method in component.GetType().GetMethods(Any).Where(m => m.Name == methodName && m.GetParameters().Length == parameters.Length))
                    method.Invoke(component, parameters);
        }
    }
}
