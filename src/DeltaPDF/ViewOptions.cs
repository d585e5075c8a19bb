/*
 * Bundles everything one view command needs: two PDF file names, a list of comparison files, the
 * command, a size, a message, inversion and next/previous flags, a handle, comparison results and
 * processor settings. Protobuf tags 1 to 13 fix the wire layout.
 */
using System;
using System.Collections.ObjectModel;
using ProtoBuf;
using Newtonsoft.Json;

namespace PridaLor.DeltaPDF
{
    [Serializable]
    [ProtoContract()]
    class ViewOptions
    {
        [ProtoMember(1)]
        public string pdffilename1;
        [ProtoMember(2)]
        public string pdffilename2;
        [ProtoMember(3)]
        public string[] comparisonfilenames;
        [ProtoMember(4)]
        public Command cmd;
        [ProtoMember(5)]
        public double width;
        [ProtoMember(6)]
        public double height;
        [ProtoMember(7)]
        public string message;
        [ProtoMember(8)]
        public bool inverted;
        [ProtoMember(9)]
        public bool cannext;
        [ProtoMember(10)]
        public bool canprev;
        [ProtoMember(11)]
        public long handle;
        [ProtoMember(12)]
        public ObservableCollection<ComparisonResults> comparisons;
        [ProtoMember(13)]
        public IProcessorSerializablePartForDPDFManifest processor;
        /// <summary>
        /// The numbering starts at 1, so a cmd field left at its default holds 0, which matches no
        /// member, not even None.
        /// </summary>
        internal enum Command
        {
            None = 1,
            View = 2,
            Close = 3,
            Hide = 4,
            Msg = 5,
            Next = 6,
            Prev = 7,
            CanNextPrev = 8,
            Handle = 9,
            SetZip = 10
        }

    }
}
