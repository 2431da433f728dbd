/*
 * Wraps a single string value in the str property.
 */
namespace TalnoRix.api.bean
{
    class Result4ReturnString
    {
        public string str { get; set; }
    }

}
