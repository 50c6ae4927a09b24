/*
 * Plain data holders: a list of named document parts, each carrying page numbers, metadata and a
 * description string.
 */
using System.Collections.Generic;

namespace Pilot.Xps.Domain.Labels
{
    public class FixedDocInfo 
    {
        public List<FixedDocContent> FixedDocContents;
    }

    [System.Serializable]
    public class FixedDocContent
    {
        public string Name;
        public List<int> Pages;
        public string Metadata;
        public string Description;
    }
}
