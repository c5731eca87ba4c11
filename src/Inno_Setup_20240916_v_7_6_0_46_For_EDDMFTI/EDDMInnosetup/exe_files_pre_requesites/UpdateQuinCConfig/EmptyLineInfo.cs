/*
 * One run of blank lines, with its count and neighbouring lines.
 */
namespace UpdateQuinCConfig
{
    class EmptyLineInfo
            {
                public string Before { get; set; }
                public int Count { get; set; }
                public string After { get; set; }
    }
}
