/*
 * Pairs a URI placeholder name with the string value that replaces it. Numbers and file paths
 * alike travel as text.
 */
namespace JalviRix.bean
{
    public class Placeholder
    {
        /// <summary>
        /// URI中的占位符，如{foo},{bar}...
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 其值：如果foo是int类型的参数，则此value为2,如果bar是string类型的参数，则此值为一个字符串,如果baz是file类型的参数，则此值为"E:/qiniutestdir/singleFile.jpg"
        /// </summary>
        public string value { get; set; }
    }
}
