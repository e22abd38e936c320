/*
 * Reads the documents attached to an article by joining the documents table to the link table on
 * DocumentID. Rows are filtered by article, sorted by the link row's Position, and filled into a
 * table named Document. A document linked to the article by several rows appears once for each
 * link.
 */
using System.Data;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews.Documents
{
    public static class DocumentController
    {
        /// <summary>The documents attached to an article, in their order.</summary>
        public static DataSet GetDataSetArticleDocumentsForEdit(int articleId)
        {
            // The prefix is computed once and used for both tables in the join.
            string ownerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();
            var ds = new DataSet();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT d.DocumentID, d.Title, d.FileName, d.DocumentURL, di.Position FROM " + ownerAndQualifier + "LanraVexNewsDocuments AS d INNER JOIN " +
                ownerAndQualifier + "LanraVexNewsDocumentsItems AS di ON di.DocumentID = d.DocumentID WHERE di.ArticleID = @ArticleID ORDER BY di.Position", con))
            {
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(ds, "Document");
            }
            // The Document table is empty when the article has no documents.
            return ds;
        }
    }
}
