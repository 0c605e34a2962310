/*
 * Value type holding one integer count each for IDs, plates, evidence, call events.
 */
namespace pdComp.Tracking
{
    internal struct CallDataResetResult
    {
        public int Ids;
        public int Plates;
        public int Evidence;
        public int CallEvents;
    }
}
