/*
 * Pairs a frame's raw byte buffer with its timestamp.
 */
using System;

namespace BlinkEase.Detection
{
    public struct Frame
    {
        public DateTimeOffset Timestamp;
        public byte[] Bytes;
    }
}
