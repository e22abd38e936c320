/*
 * Plain data holder that pairs a locale code with the string for that locale.
 */
namespace EvriRen.Modules.LanraVexNews.Articles
{
    public class ArticleLocalization
    {
        public string LocaleCode { get; set; }
        public string LocaleString { get; set; }
    }
}
