/*
 * Groups a set of users under one id and name.
 */
namespace ZENTATRO.HitCall.Data
{

    public class UserGroup
    {
        #region Fields
        public int Id;
        public string Name;
        public User[] Users;
        #endregion
    }

}
