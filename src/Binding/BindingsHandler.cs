namespace WebBinding
{
    public enum BindingMappingMode
    {
        None,
        OneWay,
        OneWayToSource,
        TwoWay
    }
}
