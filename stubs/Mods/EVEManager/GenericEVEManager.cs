// Stand-in for EVE's GenericEVEManager<T>: the list of configured objects of one kind.
using System.Collections.Generic;

namespace EVEManager
{
    public partial class GenericEVEManager<T>
    {
        protected static List<T> ObjectList = new List<T>();
        public static List<T> GetObjectList() => ObjectList;
    }
}
