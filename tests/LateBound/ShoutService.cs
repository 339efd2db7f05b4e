/*
 * Answers late-bound method calls: for Thing.Shout it returns a constant holding the thing's Name
 * in upper case, and for any other classifier or method it returns null.
 */
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace TurnKey_ExternalLateBound;

/// <summary>Serves Thing.Shout: the thing's name in capitals.</summary>
public class ShoutService : IExternalLateBoundService
{
    /// <summary>
    /// A null Name stays null through ?. and becomes the constant's value.
    /// </summary>
    public IElement Execute(IClassifier classifier, IObject theobject, IMethod method, IModifiableVariableList variableList) =>
        classifier.Name == "Thing" && method.Name == "Shout"
            ? theobject.ServiceProvider.GetEcoService<IVariableFactoryService>().CreateConstant(theobject.Properties["Name"].GetValue<string>()?.ToUpperInvariant())
            : null;
}
