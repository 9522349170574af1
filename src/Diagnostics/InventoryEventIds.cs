namespace QuabeNix.ZALVOTOInventory.Diagnostics
{
    /// <summary>
    /// The event ids of the entries that ZALVOTOInventory writes to the event log
    /// </summary>
    public static class InventoryEventIds
    {
        public enum WakeOnLan
        {
            Distributed = 1
        }
    }
}
