/*
 * A protobuf-serializable record of two strings, two flags and a short name, each under a fixed
 * field tag.
 */
using System;
using ProtoBuf;

namespace PridaLor.DeltaPDF
{
    [Serializable]
    [ProtoContract]
    public class IProcessorSerializablePartForDPDFManifest
    {
        /// <summary>
        /// The numbers 1 to 5 set each field's wire tag, so changing one breaks reading data
        /// written before.
        /// </summary>
        [ProtoMember(1)]
        public string First { get; set; }
        [ProtoMember(2)]
        public string Second { get; set; }
        [ProtoMember(3)]
        public bool Invert { get; set; }
        [ProtoMember(4)]
        public bool DoHighlight { get; set; }
        [ProtoMember(5)]
        public string ShortName { get; set; }
    }
}
