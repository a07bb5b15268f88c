namespace CBMain.Models
{
    public class Token
    {
        public int Id { get; set; }

        /// <summary>
        /// The only constructor takes the id, so there is no parameterless constructor.
        /// </summary>
        public Token(int id)
        {
            Id = id;
        }
    }
}
