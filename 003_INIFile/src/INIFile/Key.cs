/*
 * Models one line of a section: either a name and value pair, or a comment whose text is kept in
 * Value while Name stays null.
 */
namespace INIFile
{
    /// <summary>
    /// Class representing a key in a section.
    /// </summary>
    public class Key
    {
        /// <summary>
        /// True if this key contains a comment.
        /// </summary>
        public bool IsComment;
        /// <summary>
        /// The name of the key
        /// </summary>
        public string Name;
        /// <summary>
        /// The value of the key
        /// </summary>
        public string Value;

        public Key() { }

        /// <summary>
        /// Name is left null, so Section.FindKey never matches comment keys.
        /// </summary>
        public Key(string Comment)
        {
            Value = Comment;
            IsComment = true;
        }

        public Key(string KeyName, string Value)
        {
            Name = KeyName;
            this.Value = Value;
            IsComment = false;
        }
    }
}
