/*
 * Models one differing byte as a tree node: its position in the stream and its original and
 * destination values, which the label joins as "position | origin --> destination". The label is
 * rebuilt on every read, and assigning it or removing a child throws.
 */
using Lantevel;

namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// 단일 바이트 단위의 차이를 나타내는 TreeNodeModel.
    /// </summary>
    public class DiffByteNodeModel : TreeNodeModel
    {
        public byte Origine { get; set; }
        public byte Destination { get; set; }
        public long BytePositionInStream { get; set; } = -1;

        public DiffByteNodeModel(byte origine, byte destination, long bytePositionInStream)
        {
            Origine = origine;
            Destination = destination;
            BytePositionInStream = bytePositionInStream;
        }

        public override string DisplayName
        {
            get
            {
                // Positions not above uint.MaxValue are cast to uint before formatting, so they
                // use the uint overload; larger positions keep the long overload.
                var startString =
                    BytePositionInStream <= uint.MaxValue
                        ? ((uint)BytePositionInStream).ToPrefixedHexString()
                        : BytePositionInStream.ToPrefixedHexString();

                return
                    $"{startString} | {Origine.ToPrefixedHexString()} --> {Destination.ToPrefixedHexString()}";
            }
            set => throw new NotImplementedException();
        }

        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
            throw new NotImplementedException();
        }
    }
}
