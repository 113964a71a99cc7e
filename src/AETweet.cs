/*
 * Holds one LinqToTwitter Status in a public field.
 */
using LinqToTwitter;
namespace IxtaTo
{ 
    public class AETweet
    {
        /// <summary>
        /// Null until a caller assigns it.
        /// </summary>
        public Status status;

        public AETweet() {

        }
    }

}
