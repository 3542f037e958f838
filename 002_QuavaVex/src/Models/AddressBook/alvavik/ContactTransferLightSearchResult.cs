/*
 * One contact search result made of short-named fields: strings, string lists, a float, a bool and
 * one FilterResultLight.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactTransferLightSearchResult
    {
        public string i;
        public string n;
        public string e;
        public List<string> a_e;
        public string t;
        public List<string> a_t;
        public string r;
        public float s;
        public FilterResultLight f;
        public bool ke;
    }
}
