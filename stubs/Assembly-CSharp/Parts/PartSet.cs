// Stand-in for the game's PartSet: a crossfeed set of parts whose resources of one kind are
// grouped by priority (ResourcePrioritySet) and drawn from the highest group down.
using System.Collections.Generic;

public partial class PartSet
{
    public partial class ResourcePrioritySet
    {
        /// <summary>Groups in ascending priority; requests draw from the last one first.</summary>
        public List<List<PartResource>> lists = new List<List<PartResource>>();
    }

    protected HashSet<Part> parts;
    private readonly Dictionary<(int, bool, bool), ResourcePrioritySet> sets =
        new Dictionary<(int, bool, bool), ResourcePrioritySet>();

    public PartSet(HashSet<Part> parts) { this.parts = parts; }

    public HashSet<Part> GetParts() => parts;

    /// <summary>The resources of one kind in the set, grouped by part priority.</summary>
    public ResourcePrioritySet GetOrCreateList(int id, bool pulling, bool simulate)
    {
        ResourcePrioritySet set;
        if (sets.TryGetValue((id, pulling, simulate), out set)) return set;
        var groups = new SortedDictionary<int, List<PartResource>>();
        foreach (Part part in parts)
        {
            PartResourceList list = simulate ? part.SimulationResources : part.Resources;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].info.id != id) continue;
                List<PartResource> group;
                if (!groups.TryGetValue(part.resourcePriority, out group))
                    groups.Add(part.resourcePriority, group = new List<PartResource>());
                group.Add(list[i]);
            }
        }
        set = new ResourcePrioritySet();
        set.lists.AddRange(groups.Values);
        sets.Add((id, pulling, simulate), set);
        return set;
    }

    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling, bool simulate)
    {
        amount = 0;
        maxAmount = 0;
        ResourcePrioritySet set = GetOrCreateList(id, pulling, simulate);
        for (int i = set.lists.Count - 1; i >= 0; i--)
        {
            List<PartResource> list = set.lists[i];
            for (int j = list.Count - 1; j >= 0; j--)
            {
                amount += pulling ? list[j].amount : list[j].maxAmount - list[j].amount;
                maxAmount += list[j].maxAmount;
            }
        }
    }

    /// <summary>
    /// Draws (pulling) or stores demand through the priority groups, last to first: a group that
    /// holds more than is owed gives a proportional share, otherwise each tank is asked for the
    /// whole demand until what is owed falls to the requester's threshold. Returns what moved.
    /// </summary>
    public double ProcessRequest(Part requester, ResourcePrioritySet resources, double demand,
        bool priority, bool pulling, bool simulate)
    {
        if (resources == null || demand <= 0) return 0;
        List<List<PartResource>> lists = resources.lists;
        if (!priority)
        {
            var all = new List<PartResource>();
            for (int p = 0; p < lists.Count; p++) all.AddRange(lists[p]);
            lists = new List<List<PartResource>> { all };
        }
        double sign = pulling ? -1 : 1;
        double amount = demand;
        for (int p = lists.Count - 1; p >= 0; p--)
        {
            List<PartResource> list = lists[p];
            double contents = 0;
            for (int i = list.Count - 1; i >= 0; i--)
                contents += pulling ? list[i].amount : list[i].maxAmount - list[i].amount;
            if (contents == 0) continue;
            if (contents > amount)
            {
                double share = -amount / contents;
                double moved = 0;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    PartResource resource = list[i];
                    double room = pulling ? resource.amount : resource.maxAmount - resource.amount;
                    moved += sign * -resource.part.TransferResource(resource, -sign * (share * room), requester, simulate);
                }
                double remaining = amount - moved;
                if (remaining != amount)
                {
                    amount = remaining;
                    if (amount <= requester.resourceRequestRemainingThreshold) break;
                    continue;
                }
                amount = remaining;
            }
            double subtotal = 0;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                subtotal += sign * -list[i].part.TransferResource(list[i], sign * demand, requester, simulate);
                double left = amount - subtotal;
                if (left <= requester.resourceRequestRemainingThreshold) return demand - left;
            }
            amount -= subtotal;
        }
        return demand - amount;
    }
}
