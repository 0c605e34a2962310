/*
 * Value type holding the same four per-category integer counts as the reset result.
 */
namespace pdComp.Tracking
{
    internal struct CallDataSnapshot
    {
        public int Ids;
        public int Plates;
        public int Evidence;
        public int CallEvents;
    }
}
