/*
 * Pairs display text with a typed value; ToString returns Text.
 */
namespace lordaLin.UI
{
    public sealed class ComboBoxItem<T>
    {
        public string Text { get; set; }
        public T Value { get; set; }
        public override string ToString() => Text;
    }
}
