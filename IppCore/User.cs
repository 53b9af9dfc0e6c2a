/*
 * Pairs a username with a password and treats two users as equal only when both strings match,
 * with a hash code that agrees.
 */
namespace IppCore
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public override bool Equals(object obj)
        {
            // Null or any object that is not a User compares as unequal.
            if (!(obj is User))
            {
                return false;
            }

            var user = (User)obj;
            return Username == user.Username && Password == user.Password;
        }

        public override int GetHashCode()
        {
            // A null Username or Password counts as 0, as Equals accepts nulls.
            return (Username?.GetHashCode() ?? 0) * 13 + (Password?.GetHashCode() ?? 0) * 29;
        }
    }
}
