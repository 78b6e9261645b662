namespace Devices
{
    /// <summary>
    /// How a device expects to leave the system; a single value, not a set of flags.
    /// </summary>
    public enum CM_REMOVAL_POLICY : uint
    {
        CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL = 1,
        CM_REMOVAL_POLICY_EXPECT_ORDERLY_REMOVAL = 2,
        CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL = 3,
    }
}
