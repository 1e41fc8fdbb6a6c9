/*
 * A category row, which holds only an integer key and a name.
 */
namespace AccountingSaaS.UI.Data;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
