// Stand-in for the game's Splatform.PlatformUserID: the platform account of a player (map pin authors, piece creators).
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;

        public PlatformUserID(string userID)
        {
            m_userID = userID;
        }

        public override string ToString() => m_userID ?? "";
    }
}
