/*
 * Four kinds of input a field can take, from text to checkbox.
 */
namespace WelmeTor.Models;

public enum FieldInputType
{
    Text,
    Password,
    Username,
    Checkbox
}
