/*
 * Defines the data-contract record used in lists of catalogs and cubes, with the DataMember names
 * setting the JSON keys.
 */
using System;
using System.Runtime.Serialization;

namespace SSASConnector.Helpers
{
    class InterfaceBaseType
    {
        /// <summary>
        /// Every property is serialized under the lowercase or camel-cased name given in its
        /// DataMember attribute.
        /// </summary>
        [DataContract]
        public class Item
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "fullyQualifiedId")]
            public string FullyQualifiedId{ get; set; }

            [DataMember(Name = "type")]
            public string Type { get; set; }

            [DataMember(Name = "description")]
            public string Description { get; set; }
        }
    }
}
