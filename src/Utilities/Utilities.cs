namespace SOLNOTEC.Utilities
{
}
