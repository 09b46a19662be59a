/*
 * Frames packets on a stream behind a 4-byte big-endian length prefix. ReadPacket decodes and
 * checks the prefix, then reads that many payload bytes through ReadExact, returning null if the
 * stream ends early. WritePacket sends prefix, payload and flush under the caller's semaphore, so
 * writers sharing one gate cannot interleave packets.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// Framing für HU-Pakete: Jedes Paket beginnt mit einem 4-Byte großen Längenfeld (Big Endian, 20 … 65535),
    /// dahinter folgen die Payload-Bytes. Einzelpakete werden unter einer Sperre atomar geschrieben.
    /// </summary>
    internal static class VehicleLinkHuPacketFraming
    {
        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked; a zero read means end of
        /// stream and yields false.
        /// </summary>
        private static async Task<bool> ReadExact(Stream s, byte[] b, int n)
        {
            int at = 0;
            while (at < n)
            {
                int read = await s.ReadAsync(b,at,n-at);
                if (read<=0) return false;
                at += read;
            }
            return true;
        }

        public static async Task<byte[]> ReadPacket(Stream s)
        {
            byte[] head=new byte[4];
            if (!await ReadExact(s,head,4)) return null;
            // Bytes 00 00 01 00 decode to 256.
            int size=(head[0]<<24)|(head[1]<<16)|(head[2]<<8)|head[3];
            // A bad length throws, unlike end of stream, which returns null.
            if(size<20||size>65535) throw new IOException("Ungültige HU-Paketlänge: "+size);
            byte[] payload=new byte[size];
            if (!await ReadExact(s,payload,size)) return null;
            return payload;
        }

        public static async Task WritePacket(Stream s, byte[] p, SemaphoreSlim gate)
        {
            // Invalid payloads are dropped silently without taking the gate.
            if(p==null||p.Length<20||p.Length>65535) return;
            byte[] head=new byte[4];
            head[0]=(byte)(p.Length>>24);
            head[1]=(byte)(p.Length>>16);
            head[2]=(byte)(p.Length>>8);
            head[3]=(byte)(p.Length);
            await gate.WaitAsync();
            try
            {
                await s.WriteAsync(head,0,head.Length);
                await s.WriteAsync(p,0,p.Length);
                await s.FlushAsync();
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
