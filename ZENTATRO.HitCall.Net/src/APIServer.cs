namespace ZENTATRO.HitCall.Net
{
    /// <summary>
    /// One HitCall server the client can talk to; Url ends in "/" and every request url is
    /// relative to it.
    /// </summary>
    public class APIServer
    {
        public string Name { get; set; }
        public string Url { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
