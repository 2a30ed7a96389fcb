/*
 * A read-write flag that switches a view between text and hex.
 */
namespace PELRELOR.ViewModel
{
    public interface ITextHexSwitchable
    {
        public bool SwitchTextHexView { get; set; }
    }
}
