namespace Pelvilin.AltaLin
{
  using System.Linq;
  using System.Security.Claims;

  using Microsoft.Owin.Security;

  /// <summary>
  /// All properties should use this class
  /// </summary>
  public class TicketWrapper
  {
    /// <summary>
    /// The identity.
    /// </summary>
    public ClaimsIdentity Identity { get; set; }

    /// <summary>
    /// Gets or sets the app id.
    /// </summary>
    public string AppId { get; set; }

    /// <summary>
    /// The exposed properties.
    /// </summary>
    public AuthenticationProperties ExposedProperties { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TicketWrapper" /> class.
    /// </summary>
    /// <param name="identity">
    /// The identity.
    /// </param>
    /// <param name="exposedProperties">
    /// The exposed properties.
    /// </param>
    public TicketWrapper(ClaimsIdentity identity, AuthenticationProperties exposedProperties)
    {
      // Both arguments are stored by reference, so changes made through this wrapper also change
      // the identity and properties the caller passed in.
      this.Identity = identity;
      this.ExposedProperties = exposedProperties;
    }

    /// <summary>
    /// Gets or sets the user's Id.
    /// </summary>
    /// <value>
    /// The user Id.
    /// </value>
    public string UserId
    {
      get
      {
        // The user id is kept only as an internal claim, so it stays inside the identity and never
        // reaches the exposed properties.
        return this.GetProperty("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", PropertyType.Internal);
      }

      set
      {
        this.SetProperty("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", value, PropertyType.Internal);
      }
    }

    /// <summary>
    /// Set a property.
    /// </summary>
    /// <param name="name">
    /// The claim name.
    /// </param>
    /// <param name="value">
    /// The claim value.
    /// </param>
    /// <param name="type">
    /// The property type.
    /// </param>
    public void SetProperty(string name, string value, PropertyType type = PropertyType.Internal)
    {
      if (type == PropertyType.Internal || type == PropertyType.Both)
      {
        // Only the first claim of this type is replaced; if the identity already holds several
        // claims with the same name, the rest stay in place.
        var claim = this.Identity.Claims.Where(cl => cl.Type == name).FirstOrDefault();
        if (claim != null)
        {
          this.Identity.RemoveClaim(claim);
        }

        this.Identity.AddClaim(new Claim(name, value));
      }

      // External values go to the properties dictionary that is issued with the ticket, so
      // anything stored here leaves the identity.
      if (type == PropertyType.External || type == PropertyType.Both)
      {
        // add claim to output properties
        if (this.ExposedProperties.Dictionary.ContainsKey(name))
        {
          this.ExposedProperties.Dictionary[name] = value;
        }
        else
        {
          this.ExposedProperties.Dictionary.Add(name, value);
        }
      }
    }

    /// <summary>
    /// The remove property.
    /// </summary>
    /// <param name="name">
    /// The claim name
    /// </param>
    /// <param name="type">
    /// The property type.
    /// </param>
    public void RemoveProperty(string name, PropertyType type)
    {
      if (type == PropertyType.Internal || type == PropertyType.Both)
      {
        // Only the first matching claim is removed, so a duplicate claim type can still be found
        // after this call.
        var claim = this.Identity.Claims.Where(cl => cl.Type == name).FirstOrDefault();
        if (claim != null)
        {
          this.Identity.RemoveClaim(claim);
        }
      }

      if (type == PropertyType.External || type == PropertyType.Both)
      {
        // remove claim from output properties
        if (this.ExposedProperties.Dictionary.ContainsKey(name))
        {
          this.ExposedProperties.Dictionary.Remove(name);
        }
      }
    }

    /// <summary>
    /// Check if a property exists.
    /// </summary>
    /// <param name="name">
    /// The claim name.
    /// </param>
    /// <param name="type">
    /// The type.
    /// </param>
    /// <returns>
    /// The <see cref="PropertyType" />.
    /// </returns>
    public PropertyType HasProperty(string name, PropertyType type)
    {
      // The type argument is not used; both stores are always checked and the result reports where
      // the name was found.
      var hasInternal = this.Identity.Claims.Where(cl => cl.Type == name).FirstOrDefault() != null;
      var hasExternal = this.ExposedProperties.Dictionary.ContainsKey(name);
      if (!hasInternal && !hasExternal)
      {
        return PropertyType.None;
      }
      if (hasInternal && hasExternal)
      {
        return PropertyType.Both;
      }
      if (hasInternal)
      {
        return PropertyType.Internal;
      }
      return PropertyType.External;
    }

    /// <summary>
    /// The get property.
    /// </summary>
    /// <param name="name">
    /// The claim name.
    /// </param>
    /// <param name="type">
    /// The type.
    /// </param>
    /// <returns>
    /// The claim value. If not found then null.
    /// </returns>
    public string GetProperty(string name, PropertyType type)
    {
      if (type == PropertyType.None)
      {
        return null;
      }

      // With Both, the claim value wins over the exposed value; the exposed dictionary is read
      // only when no claim matches.
      if (type == PropertyType.Internal || type == PropertyType.Both)
      {
        var claim = this.Identity.Claims.Where(cl => cl.Type == name).FirstOrDefault();
        if (claim != null)
        {
          return claim.Value;
        } 

        // Internal never falls through to the exposed dictionary, even when the name exists there.
        if (type == PropertyType.Internal)
        {
          return null;
        }
      }

      if (type == PropertyType.External || type == PropertyType.Both)
      {
        if (this.ExposedProperties.Dictionary.ContainsKey(name))
        {
          return this.ExposedProperties.Dictionary[name];
        }
      }

      return null;
    }
  }
}
