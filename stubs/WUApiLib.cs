// Stand-in for the Windows Update Agent's COM interop (WUApiLib), which this machine lacks: only
// the types the client calls. A search answers with the pending updates listed, one title a line,
// in the file named by WUA_STUB_UPDATES (none when it is unset or missing).
using System;
using System.IO;
using System.Linq;

namespace WUApiLib
{
    public class UpdateCollection
    {
        public UpdateCollection(string[] titles) { Titles = titles; }
        public string[] Titles { get; }
        public int Count => Titles.Length;
    }

    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
    }

    public class UpdateSession
    {
        private class Searcher : IUpdateSearcher
        {
            public ISearchResult Search(string criteria)
            {
                string list = Environment.GetEnvironmentVariable("WUA_STUB_UPDATES");
                var titles = !string.IsNullOrEmpty(list) && File.Exists(list) ? File.ReadAllLines(list).Where(l => l.Trim().Length > 0).ToArray() : new string[0];
                return new SearchResult { Updates = new UpdateCollection(titles) };
            }
        }

        private class SearchResult : ISearchResult
        {
            public UpdateCollection Updates { get; set; }
        }

        public IUpdateSearcher CreateUpdateSearcher() => new Searcher();
    }
}
