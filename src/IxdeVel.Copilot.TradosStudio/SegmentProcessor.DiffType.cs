/*
 * Declares a three-valued enum, Equal, Delete and Insert, nested inside SegmentProcessor.
 */
namespace IxdeVel.Copilot.TradosStudio
{
    public partial class SegmentProcessor
    {
        public enum DiffType
        {
            Equal,
            Delete,
            Insert
        }
    }
}
