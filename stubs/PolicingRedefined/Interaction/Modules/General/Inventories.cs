// Stands in for Policing Redefined's evidence stores (PolicingRedefined.Interaction.Modules.General
// PlayerInventory and VehicleInventory), which other plug-ins reach by name: the items the officer
// has seized, carried on the officer or put in the patrol car's trunk.
using System.Collections.Generic;
using PolicingRedefined.Interaction.Assets;

namespace PolicingRedefined.Interaction.Modules.General
{
    internal static class PlayerInventory
    {
        internal static readonly List<DrugItem> DrugItems = new List<DrugItem>();
        internal static readonly List<FirearmItem> FirearmItems = new List<FirearmItem>();
        internal static readonly List<WeaponItem> WeaponItems = new List<WeaponItem>();
        internal static readonly List<SearchItem> MiscItems = new List<SearchItem>();

        internal static void Clear()
        {
            DrugItems.Clear();
            FirearmItems.Clear();
            WeaponItems.Clear();
            MiscItems.Clear();
        }
    }

    internal static class VehicleInventory
    {
        internal static readonly List<SearchItem> Inventory = new List<SearchItem>();
    }
}
