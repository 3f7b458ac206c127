// Stand-in for the Photon Cloud room server: a small relay on 127.0.0.1 that lets several game processes on
// this machine share one room. It numbers the players as they come (the first is actor 1, the master), tells
// everyone who comes and goes, and carries RaiseEvent's events (to the target actors, else to the others) and
// player custom properties (kept for those who come later). Wire is the message format both ends use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Runs the room as one accept thread plus one thread per connection. Serve admits a Hello
    /// under the s_clients lock, which every thread shares. It answers with Welcome and the players
    /// already present, replays their stored property frames, announces Join to them and only then
    /// adds the newcomer. After that it forwards Props and Event frames stamped with the sender's
    /// actor. When the connection ends it sends Leave. Frame builds each kind-actor-payload body,
    /// and Wire adds the length prefix.
    /// </summary>
    public static class PhotonRelay
    {
        class Client
        {
            public int Actor;
            public string Nick;
            public Stream Stream;
            public readonly List<byte[]> Props = new List<byte[]>();
        }

        static readonly List<Client> s_clients = new List<Client>();
        static int s_lastActor;

        /// <summary>Listens on 127.0.0.1:port in the background; throws SocketException when the port is taken.</summary>
        public static void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    new Thread(() => Serve(tcp.GetStream())) { IsBackground = true, Name = "Photon relay client" }.Start();
                }
            }) { IsBackground = true, Name = "Photon relay" }.Start();
        }

        static void Serve(Stream stream)
        {
            Client me = null;
            try
            {
                var hello = new BinaryReader(new MemoryStream(Wire.Receive(stream)));
                if (hello.ReadByte() != Wire.Hello) return;
                lock (s_clients)
                {
                    me = new Client { Actor = ++s_lastActor, Nick = hello.ReadString(), Stream = stream };
                    Wire.Send(stream, w =>
                    {
                        w.Write(Wire.Welcome);
                        w.Write(me.Actor);
                        w.Write(s_clients.Count);
                        foreach (var c in s_clients) { w.Write(c.Actor); w.Write(c.Nick); }
                    });
                    foreach (var frame in s_clients.SelectMany(c => c.Props)) Send(me, frame);
                    var joined = Frame(Wire.Join, me.Actor, w => w.Write(me.Nick));
                    foreach (var c in s_clients) Send(c, joined);
                    s_clients.Add(me);
                }
                while (true)
                {
                    var r = new BinaryReader(new MemoryStream(Wire.Receive(stream)));
                    byte kind = r.ReadByte();
                    lock (s_clients)
                    {
                        if (kind == Wire.Props)
                        {
                            var frame = Frame(kind, me.Actor, w => w.Write(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))));
                            me.Props.Add(frame);
                            foreach (var c in s_clients.Where(c => c != me)) Send(c, frame);
                        }
                        else if (kind == Wire.Event)
                        {
                            int count = r.ReadInt32();
                            var targets = count < 0 ? null : Enumerable.Range(0, count).Select(_ => r.ReadInt32()).ToList();
                            var frame = Frame(kind, me.Actor, w => w.Write(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))));
                            // The sender's own copy of a targeted event is delivered at home; the relay never echoes.
                            foreach (var c in s_clients.Where(c => c != me && (targets == null || targets.Contains(c.Actor)))) Send(c, frame);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) { }
            finally
            {
                lock (s_clients)
                {
                    if (me != null && s_clients.Remove(me))
                    {
                        var left = Frame(Wire.Leave, me.Actor, w => { });
                        foreach (var c in s_clients) Send(c, left);
                    }
                }
                stream.Dispose();
            }
        }

        static byte[] Frame(byte kind, int actor, Action<BinaryWriter> rest)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(kind);
            w.Write(actor);
            rest(w);
            w.Flush();
            return buffer.ToArray();
        }

        // A player whose connection fails is dropped by its own thread when its reads fail.
        static void Send(Client c, byte[] frame)
        {
            try { Wire.Send(c.Stream, w => w.Write(frame)); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }
    }

    /// <summary>Length-prefixed messages, and the values events and properties may hold, tagged by type.</summary>
    internal static class Wire
    {
        internal const byte Hello = 1, Welcome = 2, Join = 3, Leave = 4, Props = 5, Event = 6;

        internal static void Send(Stream stream, Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(0);
            write(w);
            w.Flush();
            w.Seek(0, SeekOrigin.Begin);
            w.Write((int)buffer.Length - 4);
            stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            stream.Flush();
        }

        internal static byte[] Receive(Stream stream)
        {
            var length = new byte[4];
            stream.ReadExactly(length);
            var data = new byte[BitConverter.ToInt32(length)];
            stream.ReadExactly(data);
            return data;
        }

        /// <summary>The value as the receiving game gets it (a copy; Photon cannot send other types either).</summary>
        internal static object Copy(object value)
        {
            var buffer = new MemoryStream();
            Write(new BinaryWriter(buffer), value);
            buffer.Position = 0;
            return Read(new BinaryReader(buffer));
        }

        internal static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case byte b: w.Write((byte)1); w.Write(b); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case float f: w.Write((byte)3); w.Write(f); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case string s: w.Write((byte)5); w.Write(s); break;
                case byte[] a: w.Write((byte)6); w.Write(a.Length); w.Write(a); break;
                case string[] a: w.Write((byte)7); w.Write(a.Length); foreach (var s in a) w.Write(s ?? ""); break;
                case int[] a: w.Write((byte)8); w.Write(a.Length); foreach (var i in a) w.Write(i); break;
                case Vector3 v: w.Write((byte)9); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case object[] a: w.Write((byte)10); w.Write(a.Length); foreach (var o in a) Write(w, o); break;
                case Hashtable h: w.Write((byte)11); w.Write(h.Count); foreach (var pair in h) { Write(w, pair.Key); Write(w, pair.Value); } break;
                // Only the listed types travel in this stub. Real Photon also serializes further
                // types such as short, long, double and Dictionary, so values of those kinds,
                // which Photon would carry, throw here instead.
                default: throw new ArgumentException("Photon cannot serialize " + value.GetType().FullName);
            }
        }

        internal static object Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadByte();
                case 2: return r.ReadInt32();
                case 3: return r.ReadSingle();
                case 4: return r.ReadBoolean();
                case 5: return r.ReadString();
                case 6: return r.ReadBytes(r.ReadInt32());
                case 7: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray();
                case 8: return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
                case 9: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 10: return Enumerable.Range(0, r.ReadInt32()).Select(_ => Read(r)).ToArray();
                case 11:
                    var h = new Hashtable();
                    for (int n = r.ReadInt32(); n > 0; n--) h[Read(r)] = Read(r);
                    return h;
                default: throw new InvalidDataException("Unknown value in a Photon message.");
            }
        }
    }
}
