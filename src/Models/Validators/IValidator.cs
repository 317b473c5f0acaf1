/*
 * Contract for objects that expose a single validity result.
 */
namespace Briteza.Phoenix.Updater.Models.Validators
{
  internal interface IValidator
  {
    bool IsValid { get; }
  }
}
