namespace MileVia.MultiPortDevice
{
}
