namespace Velsalio.Models
{
    /// <summary>
    /// Monitor club settings for one simulator club: the type, its selection numbers and the club
    /// number sent to the device.
    /// </summary>
    public class ClubInfo
    {
        public enum ClubType
        {
            driver,
            wood3,
            wood5,
            iron4,
            iron5,
            iron6,
            iron7,
            iron8,
            iron9,
            P_Wedge,
            A_Wedge,
            S_Wedge,
            putter,
        }

        public ClubType type;
        public int sel;
        public int realSel;
        public int num;

        public ClubInfo(ClubType type, int sel, int realSel, int num)
        {
            this.type = type;
            this.sel = sel;
            this.realSel = realSel;
            this.num = num;
        }
    }
}
