/*
 * Four item states, stored as the integers 0 through 3.
 */
namespace WindowsGatewayAdmin {
    public enum EItemState : int {
        /// <summary>
        /// Zero is the enum's default, so an unassigned EItemState reads as Actual.
        /// </summary>
        Actual = 0,
        New = 1,
        Changed = 2,
        Deleted = 3,
    }
}
