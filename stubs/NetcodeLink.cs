// Stand-in for Unity Netcode's transport (it can't be had here): a loopback TCP connection between a host and
// crewmates in other processes on this machine, on a port the caller chooses. It carries named messages both
// ways, the host's spawns and despawns (a crewmate makes the object from the same prefab, under the same id),
// and the game's RPCs. Frames are read on the main thread, once a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode
{
    internal sealed class NetcodeLink
    {
        private enum Kind : byte { Welcome, Named, Spawn, Despawn, Rpc }

        private sealed class Peer
        {
            internal ulong Id;
            internal TcpClient Socket;
            internal NetworkStream Stream;
            internal readonly List<byte> Inbox = new List<byte>();
        }

        private readonly NetworkManager manager;
        private readonly TcpListener listener;
        private readonly List<Peer> peers = new List<Peer>();
        private ulong nextClientId = 1;

        private NetcodeLink(NetworkManager manager, TcpListener listener)
        {
            this.manager = manager;
            this.listener = listener;
        }

        internal static NetcodeLink Listen(NetworkManager manager, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return new NetcodeLink(manager, listener);
        }

        internal static NetcodeLink Connect(NetworkManager manager, int port)
        {
            var socket = new TcpClient();
            try { socket.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { return null; }
            var link = new NetcodeLink(manager, null);
            link.peers.Add(new Peer { Id = NetworkManager.ServerClientId, Socket = socket, Stream = socket.GetStream() });
            // The host's welcome names this machine's client id; nothing can be sent before it.
            for (int i = 0; i < 500 && manager.LocalClientId == NetworkManager.ServerClientId; i++)
            {
                link.Pump();
                System.Threading.Thread.Sleep(10);
            }
            return manager.LocalClientId != NetworkManager.ServerClientId ? link : null;
        }

        internal void Close()
        {
            foreach (Peer p in peers) p.Socket.Close();
            peers.Clear();
            listener?.Stop();
        }

        // ----- sending -------------------------------------------------------------------------

        private void Send(Peer peer, Kind kind, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer))
            {
                w.Write(0);
                w.Write((byte)kind);
                body(w);
                w.Flush();
                byte[] frame = buffer.ToArray();
                BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
                try { peer.Stream.Write(frame, 0, frame.Length); }
                catch (IOException) { }
            }
        }

        private void ToClients(Kind kind, Action<BinaryWriter> body)
        {
            foreach (Peer p in peers.ToList()) Send(p, kind, body);
        }

        internal void SendNamed(ulong target, string name, byte[] bytes)
        {
            Peer peer = peers.FirstOrDefault(p => p.Id == target);
            if (peer != null) Send(peer, Kind.Named, w => { w.Write(name); w.Write(bytes.Length); w.Write(bytes); });
        }

        internal void SendSpawn(NetworkObject no) => ToClients(Kind.Spawn, w => WriteSpawn(w, no));

        private static void WriteSpawn(BinaryWriter w, NetworkObject no)
        {
            w.Write(no.PrefabIdHash);
            w.Write(no.NetworkObjectId);
            w.Write(no.OwnerClientId);
            Vector3 p = no.transform.position;
            Quaternion r = no.transform.rotation;
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
            w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
        }

        internal void SendDespawn(ulong id) => ToClients(Kind.Despawn, w => w.Write(id));

        internal void SendRpc(NetworkBehaviour target, string method, object[] args, bool toServer)
        {
            NetworkObject no = target.NetworkObject;
            int index = Array.IndexOf(no.GetComponentsInChildren<NetworkBehaviour>(true), target);
            Action<BinaryWriter> body = w =>
            {
                w.Write(no.NetworkObjectId);
                w.Write(index);
                w.Write(method);
                w.Write(args.Length);
                foreach (object a in args) WriteArg(w, a);
            };
            if (toServer) Send(peers[0], Kind.Rpc, body);
            else ToClients(Kind.Rpc, body);
        }

        /// <summary>
        /// Only int, ulong, bool, float and string arguments can cross the link, whereas Netcode
        /// RPCs also carry vectors, quaternions and serializable structs.
        /// </summary>
        private static void WriteArg(BinaryWriter w, object a)
        {
            switch (a)
            {
                case int i: w.Write('i'); w.Write(i); break;
                case ulong u: w.Write('u'); w.Write(u); break;
                case bool b: w.Write('b'); w.Write(b); break;
                case float f: w.Write('f'); w.Write(f); break;
                case string s: w.Write('s'); w.Write(s); break;
                default: throw new ArgumentException("An RPC argument of type " + a?.GetType() + " can't be sent.");
            }
        }

        private static object ReadArg(BinaryReader r)
        {
            switch (r.ReadChar())
            {
                case 'i': return r.ReadInt32();
                case 'u': return r.ReadUInt64();
                case 'b': return r.ReadBoolean();
                case 'f': return r.ReadSingle();
                default: return r.ReadString();
            }
        }

        // ----- receiving -----------------------------------------------------------------------

        internal void Pump()
        {
            while (listener != null && listener.Pending()) Accept(listener.AcceptTcpClient());
            foreach (Peer peer in peers.ToList())
            {
                try
                {
                    while (peer.Socket.Available > 0)
                    {
                        var chunk = new byte[peer.Socket.Available];
                        int n = peer.Stream.Read(chunk, 0, chunk.Length);
                        peer.Inbox.AddRange(chunk.Take(n));
                    }
                    if (peer.Socket.Client.Poll(0, SelectMode.SelectRead) && peer.Socket.Available == 0) throw new IOException("closed");
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    Drop(peer);
                    continue;
                }
                while (peer.Inbox.Count >= 4)
                {
                    int length = BitConverter.ToInt32(peer.Inbox.Take(4).ToArray(), 0);
                    if (peer.Inbox.Count < 4 + length) break;
                    byte[] frame = peer.Inbox.Skip(4).Take(length).ToArray();
                    peer.Inbox.RemoveRange(0, 4 + length);
                    using var r = new BinaryReader(new MemoryStream(frame));
                    Receive(peer, (Kind)r.ReadByte(), r);
                }
            }
        }

        private void Accept(TcpClient socket)
        {
            var peer = new Peer { Id = nextClientId++, Socket = socket, Stream = socket.GetStream() };
            peers.Add(peer);
            Send(peer, Kind.Welcome, w => w.Write(peer.Id));
            foreach (NetworkObject no in manager.SpawnManager.SpawnedObjects.Values.Where(o => o.IsSceneObject == false).OrderBy(o => o.NetworkObjectId))
                Send(peer, Kind.Spawn, w => WriteSpawn(w, no));
            manager.AddClient(peer.Id);
        }

        private void Drop(Peer peer)
        {
            peers.Remove(peer);
            peer.Socket.Close();
            if (manager.IsServer) manager.RemoveClient(peer.Id);
        }

        private void Receive(Peer from, Kind kind, BinaryReader r)
        {
            NetworkSpawnManager spawned = manager.SpawnManager;
            switch (kind)
            {
                case Kind.Welcome:
                    manager.LocalClientId = r.ReadUInt64();
                    manager.AddClient(manager.LocalClientId);
                    break;
                case Kind.Named:
                    string name = r.ReadString();
                    manager.CustomMessagingManager.Receive(from.Id, name, r.ReadBytes(r.ReadInt32()));
                    break;
                case Kind.Spawn:
                    uint hash = r.ReadUInt32();
                    ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
                    var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    if (!manager.Prefabs.TryGetValue(hash, out GameObject prefab)) break;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                    NetworkObject no = go.GetComponent<NetworkObject>();
                    no.IsSceneObject = false;
                    no.SpawnLocally(id, owner);
                    break;
                case Kind.Despawn:
                    if (spawned.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject gone)) gone.DespawnLocally(true);
                    break;
                case Kind.Rpc:
                    ulong objectId = r.ReadUInt64();
                    int index = r.ReadInt32();
                    string method = r.ReadString();
                    var args = new object[r.ReadInt32()];
                    for (int i = 0; i < args.Length; i++) args[i] = ReadArg(r);
                    if (spawned.SpawnedObjects.TryGetValue(objectId, out NetworkObject target))
                        target.GetComponentsInChildren<NetworkBehaviour>(true)[index].ReceiveRpc(method, args);
                    break;
            }
        }
    }
}
