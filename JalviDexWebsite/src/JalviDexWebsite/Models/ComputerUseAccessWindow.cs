/*
 * Declares an empty class with only a parameterless constructor and no properties.
 */
namespace JalviDexWebsite.Models
{
    public class ComputerUseAccessWindow
    {
        public ComputerUseAccessWindow()
        {

        }
    }
}
