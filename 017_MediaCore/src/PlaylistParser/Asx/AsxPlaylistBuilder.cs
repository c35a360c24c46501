/*
 * Fills Model from the root that Parser reads from the url: its attributes, the params separated
 * from them, and the entries built from its list items. A null root leaves Model unchanged.
 */
namespace MediaCore.PlaylistParser.Asx
{
    public class AsxPlaylistBuilder
    {
        public AsxModel Model { get; set; }

        public WmxParser Parser { get; set; }

        public void BuildModelFromFile(string url) {
            var m = Parser.ParseRoot(url);

            if (m == null) return;

            Model.Attributes = Parser.GetAttributes(m);
            Model.Params = Parser.SeparateParams(Model.Attributes);

            var items = Parser.GetListItems(m);
            Model.Entries = Parser.GetEntries(items);
        }
    }
}
