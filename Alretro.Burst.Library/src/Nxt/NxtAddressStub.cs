namespace Alretro.Burst.Library.Nxt
    {
    /// <summary>
    /// An account as plot file names give it: the numeric account id. A part that is not a number
    /// throws.
    /// </summary>
    public class NxtAddressStub
        {
        public NxtAddressStub(string accountId)
            {
            AddressId = ulong.Parse(accountId);
            }

        public ulong AddressId { get; private set; }
        }
    }
