/*
 * Describes the software's name, main version, build date, dependency list and comment lines as
 * public fields, ready for XML or JSON serialization.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

using PelteTor.DataDef;
using PelteTor.Common;

namespace PelteTor.Modules
{
    public class DorbeNoVersion
    {
        public string SWName = "DorbeNo";
        public string MainVersion = "2.3";
        public string Date = "20171101";
        public List<VerDependency> Dependencies = new List<VerDependency>();
        public List<string> Comments = new List<string>();
    }
}
