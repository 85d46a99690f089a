/*
 * Builds a promotion from a decoded hashtable that must contain image_url, link_url, title and
 * body keys, throwing when one is missing; the title is stored upper-cased using the invariant
 * culture.
 */
using System;
using System.Collections;

namespace DeploymentCommon
{
    public class Promotion
    {
        public string ImageUrl { get; set; }
        public string LinkUrl { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Keys are checked in order, so the exception names only the first missing key; a key that
        /// is present but holds null fails at ToString instead.
        /// </summary>
        public Promotion(Hashtable promotion)
        {
            if (!promotion.ContainsKey("image_url"))
            {
                throw new Exception("Missing image_url parameter");
            }

            ImageUrl = promotion["image_url"].ToString();

            if (!promotion.ContainsKey("link_url"))
            {
                throw new Exception("Missing link_url parameter");   
            }

            LinkUrl = promotion["link_url"].ToString();

            if(!promotion.ContainsKey("title"))
            {
                throw new Exception("Missing title parameter");   
            }

            Title = promotion["title"].ToString().ToUpperInvariant();

            if(!promotion.ContainsKey("body"))
            {
                throw new Exception("Missing body parameter");   
            }

            Body = promotion["body"].ToString();
        }
    }
}
