/*
 * Calls the helpers of Wia, Empreinte and LogicielPdf directly, without devices, WMI or the
 * registry. FaussePropriete and FauxTraitement are plain classes with the member names the WIA
 * helpers read and write. Each test passes values in and asserts what comes back or what the
 * helpers wrote into these objects. Ajuster's arguments are the subtype, minimum, maximum, step,
 * value list and requested value: subtype 1 is a range, 2 is a list, and 0 keeps the value.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Plain stand-in for a WIA property object, reached through dynamic like the COM one.</summary>
    public class FaussePropriete
    {
        public int PropertyID { get; set; }
        public int SubType { get; set; }
        public double SubTypeMin { get; set; }
        public double SubTypeMax { get; set; }
        public double SubTypeStep { get; set; }
        public double SubTypeDefault { get; set; }
        public object[] SubTypeValues { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Plain stand-in for WIA.ImageProcess: its filter list is one-based, as in WIA.</summary>
    public class FauxTraitement
    {
        public class Info { public string FilterID; }
        public class Filtre
        {
            public string Id;
            /// <summary>
            /// FormatID and Quality are present from the start, so Convertir can set them on the
            /// filter it adds.
            /// </summary>
            public Dictionary<string, FaussePropriete> Properties = new Dictionary<string, FaussePropriete>
            {
                { "FormatID", new FaussePropriete() }, { "Quality", new FaussePropriete() },
            };
        }
        public class Liste : List<Filtre>
        {
            public void Add(string id) { Add(new Filtre { Id = id }); }
            /// <summary>
            /// The hiding indexer subtracts one, so Filters[1] is the first filter, as with the
            /// one-based WIA list.
            /// </summary>
            public new Filtre this[int index] { get { return base[index - 1]; } }
        }
        public Dictionary<string, Info> FilterInfos = new Dictionary<string, Info>();
        public Liste Filters = new Liste();
        public object Applique;
        /// <summary>
        /// Records the image it was given and returns a marker string, so a test can check both the
        /// input and that the result is passed back.
        /// </summary>
        public object Apply(object image) { Applique = image; return "converti"; }
    }

    public class ReglesTests
    {
        [Fact]
        public void AjusterSnapsAndClampsRanges()
        {
            // Allowed values are 75, 125, 175, 225..., and 210 is 15 from 225 but 35 from 175, so
            // 225 is expected. Values below and above the range clamp to 75 and 1200.
            Assert.Equal(225, Wia.Ajuster(1, 75, 1200, 50, null, 210));
            Assert.Equal(75, Wia.Ajuster(1, 75, 1200, 50, null, 10));
            Assert.Equal(1200, Wia.Ajuster(1, 75, 1200, 50, null, 5000));
            // A zero step is expected to round 3.6 to the nearest integer, 4.
            Assert.Equal(4, Wia.Ajuster(1, 0, 10, 0, null, 3.6));
        }

        [Fact]
        public void AjusterPicksTheNearestListEntryOrConverts()
        {
            object[] liste = { 100, 200, 300, 600 };
            // 350 is 50 from 300 and 250 from 600, so 300 is expected. 150 lies halfway between
            // 100 and 200, and the earlier entry 100 is expected.
            Assert.Equal(300, Wia.Ajuster(2, 0, 0, 0, liste, 350));
            Assert.Equal(100, Wia.Ajuster(2, 0, 0, 0, liste, 150));
            Assert.Equal(100, Wia.Ajuster(2, 0, 0, 0, liste, -5));
            Assert.Equal(600, Wia.Ajuster(2, 0, 0, 0, liste, 9000));
            // An empty list is expected to give the rounded value, and subtype 0 the value
            // unchanged.
            Assert.Equal(42, Wia.Ajuster(2, 0, 0, 0, new object[0], 42.2));
            Assert.Equal(7, Wia.Ajuster(0, 1, 2, 1, null, 7));
        }

        static List<FaussePropriete> Proprietes()
        {
            // Two entries share id 6147, so the tests can check that only the first one is used.
            return new List<FaussePropriete>
            {
                new FaussePropriete { PropertyID = 6147, SubType = 1, SubTypeMin = 75, SubTypeMax = 600, SubTypeStep = 25, Value = 150 },
                new FaussePropriete { PropertyID = 6146, SubType = 2, SubTypeValues = new object[] { 1, 2, 4 }, Value = 1 },
                new FaussePropriete { PropertyID = 6154, SubType = 1, SubTypeMin = 0, SubTypeMax = 100, SubTypeStep = 1, SubTypeDefault = 50, Value = 50 },
                new FaussePropriete { PropertyID = 6147, SubType = 1, Value = "second" },
                new FaussePropriete { PropertyID = 3088, SubType = 0, Value = 1 },
            };
        }

        [Fact]
        public void TrouverAndReglerWorkOnAPropertySet()
        {
            List<FaussePropriete> p = Proprietes();
            Assert.Same(p[0], Wia.Trouver(p, 6147));
            Assert.Null(Wia.Trouver(p, 9999));
            // 312 lies between the steps 300 and 325 and is 12 from 300, so 300 is expected on the
            // first 6147 while the second keeps "second". 3.5 goes to 4 in the list {1, 2, 4}, and
            // 5.4 goes to 5 for subtype 0. An unknown id must not throw.
            Wia.Regler(p, 6147, 312);
            Assert.Equal(300, p[0].Value);
            Assert.Equal("second", p[3].Value);
            Wia.Regler(p, 6146, 3.5);
            Assert.Equal(4, p[1].Value);
            Wia.Regler(p, 3088, 5.4);
            Assert.Equal(5, p[4].Value);
            Wia.Regler(p, 9999, 1);
        }

        [Fact]
        public void RelatifMovesFromTheDefaultTowardABound()
        {
            List<FaussePropriete> p = Proprietes();
            // 60 and 40 are each a fifth of the way from the default 50 to the bound 100 or 0, not
            // 20 units from it. A step of zero leaves 40 as it is instead of returning to the
            // default, and the list property 6146 is not moved.
            Wia.Relatif(p, 6154, 20);
            Assert.Equal(60, p[2].Value);
            Wia.Relatif(p, 6154, -20);
            Assert.Equal(40, p[2].Value);
            Wia.Relatif(p, 6154, 0);
            Assert.Equal(40, p[2].Value);
            Wia.Relatif(p, 6146, 50);
            Assert.Equal(1, p[1].Value);
        }

        [Fact]
        public void CodeMatchesTheHresultAlongInnerExceptions()
        {
            Exception interne = new System.Runtime.InteropServices.COMException("x", -2145320939);
            // The HRESULT is found on the inner exception as well as on the COM exception itself,
            // and a different code does not match.
            Assert.True(Wia.Code(new InvalidOperationException("y", interne), -2145320939));
            Assert.True(Wia.Code(interne, -2145320939));
            Assert.False(Wia.Code(new InvalidOperationException("y", interne), -2145320957));
        }

        [Fact]
        public void EntierAndReelConvertNullNumbersAndText()
        {
            Assert.Equal(0, Wia.Entier(null));
            Assert.Equal(0.0, Wia.Reel(null));
            Assert.Equal(12, Wia.Entier("12"));
            Assert.Equal(3, Wia.Entier(3.4));
            Assert.Equal(2.5, Wia.Reel("2.5"));
            Assert.Equal(7.0, Wia.Reel(7));
            // null becomes zero, numbers and numeric text convert, 3.4 becomes 3, and text that is
            // not a number throws FormatException.
            Assert.Throws<FormatException>(() => Wia.Entier("douze"));
        }

        [Fact]
        public void ConvertirSetsTheTargetFormatAndJpegQuality()
        {
            const string JPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
            const string PNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
            foreach (bool jpeg in new[] { true, false })
            {
                FauxTraitement t = new FauxTraitement();
                t.FilterInfos["Convert"] = new FauxTraitement.Info { FilterID = "conversion" };
                object image = new object();
                // Runs once for JPEG and once for PNG. Each run needs the Convert filter id from
                // FilterInfos, one added filter carrying the target format, quality 90 only for
                // JPEG, and the result of applying that filter to the given image.
                Assert.Equal("converti", (string)Wia.Convertir(t, image, jpeg ? JPEG : PNG, jpeg));
                Assert.Same(image, t.Applique);
                Assert.Equal(jpeg ? JPEG : PNG, t.Filters[1].Properties["FormatID"].Value);
                Assert.Equal(jpeg ? (object)90 : null, t.Filters[1].Properties["Quality"].Value);
                Assert.Equal("conversion", t.Filters[1].Id);
                Assert.Single(t.Filters);
            }
        }

        [Fact]
        public void JoindreAndTexteFlattenWmiValues()
        {
            Assert.Equal("", Empreinte.Joindre(new List<object>()));
            Assert.Equal("", Empreinte.Joindre(new List<object> { null }));
            Assert.Equal("ABC", Empreinte.Joindre(new List<object> { "ABC" }));
            // Items are joined with single spaces, and null becomes an empty item, so A, 12, null,
            // 1.5 gives two spaces between 12 and 1.5. A list of one null gives an empty string.
            Assert.Equal("A 12  1.5", Empreinte.Joindre(new List<object> { "A", 12, null, 1.5 }));
            // Byte values are written in decimal, and nested arrays are flattened in order.
            Assert.Equal("1 18", Empreinte.Texte(new byte[] { 1, 18 }));
            Assert.Equal("1 2 x", Empreinte.Texte(new object[] { new[] { 1, 2 }, "x" }));
            Assert.Equal("", Empreinte.Texte(new byte[0]));
        }

        [Fact]
        public void VraiFollowsTheRegistryValueShapes()
        {
            // Expected truth for each registry value shape: text is true when not empty; a string
            // array of one empty string is false and of two is true; a byte array follows its
            // byte; integers and longs are true when not zero.
            Assert.False(LogicielPdf.Vrai(null));
            Assert.False(LogicielPdf.Vrai(""));
            Assert.True(LogicielPdf.Vrai("Software\\Etabli"));
            Assert.False(LogicielPdf.Vrai(new string[0]));
            Assert.False(LogicielPdf.Vrai(new[] { "" }));
            Assert.True(LogicielPdf.Vrai(new[] { "", "" }));
            Assert.False(LogicielPdf.Vrai(new byte[] { 0 }));
            Assert.True(LogicielPdf.Vrai(new byte[] { 1 }));
            Assert.False(LogicielPdf.Vrai(0));
            Assert.True(LogicielPdf.Vrai(-1));
            Assert.False(LogicielPdf.Vrai(0L));
            Assert.True(LogicielPdf.Vrai(5L));
        }
    }
}
