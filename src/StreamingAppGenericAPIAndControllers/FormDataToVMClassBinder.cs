/*
 * Builds a view-model object for a request from its form fields, uploaded files or raw body,
 * acting as an ASP.NET Core model binder. BindModelAsync picks the view-model class from the
 * "command" value and its external id from "id". It then sends each form entry down a dotted
 * member path and each file into a new FormFiles item. When reading the form throws, the raw body
 * goes into BYTEARRAYCONTENT as bytes or into STRINGCONTENT as text. String values pass through
 * UpdateNativeTypeAttribute, which converts them to the declared type and records failures in
 * ModelState rather than throwing.
 */
using AppCompleteGenericCommon;
using Eco.ViewModel.Runtime;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace StreamingAppGenericAPIAndControllers
{
    public class FormDataToVMClassBinder : IModelBinder
    {
        /// <summary>
        /// The query string wins over route values for both command and id, and the model is
        /// created before any field is read, so every later step writes into that one instance.
        /// </summary>
        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            HttpRequest request = bindingContext.HttpContext.Request;
            // An absent query key gives an empty StringValues whose string cast is null, which
            // sends the lookup on to the route values.
            var vmname = (string)request.Query["command"];
            if (vmname == null)
                vmname = request.RouteValues["command"] as string;
            VMClass model = ViewModelHelper.CreateCodeGenViewModelFromNameOffline(vmname, true);

            var mayberootkey = (string)request.Query["id"];
            if (mayberootkey == null)
                mayberootkey = request.RouteValues["id"] as string;
            if (mayberootkey != null)
            {
                // Repeated query keys are cast to one comma-joined string, so ?id=3&id=9 arrives
                // as "3,9" and the last value, "9", is kept; a single value without commas is kept
                // whole.
                var multipleusagesofid = mayberootkey.Split(',');
                if (multipleusagesofid.Length > 1)
                    mayberootkey = multipleusagesofid[multipleusagesofid.Length - 1];
            }
            model.ThisAsExternalId = mayberootkey;

            // Reading request.Form on a request without a form content type throws, which is how
            // non-form bodies reach the catch block; any other exception thrown inside these loops
            // lands there too.
            try
            {
                //Form into VM
                foreach (var keyvp in request.Form)
                {
                    // A key posted several times arrives as comma-joined StringValues, which the
                    // string parameter receives as one string.
                    UpdateWithoutSpecificTypeByCodeGen(keyvp.Key, keyvp.Value, model, bindingContext);
                }

                //for any file it will be added as a FormFile
                foreach (var keyvp in request.Form.Files)
                {
                    // Each upload is read fully into a byte array, so the whole file is held in
                    // memory at once.
                    using (var ms = new MemoryStream())
                    {
                        keyvp.OpenReadStream().CopyTo(ms);
                        var bytes = ms.ToArray();
                        UpdateFile(keyvp.Name, keyvp.FileName, keyvp.ContentType, bytes, model, bindingContext);
                    }
                }
            }
            catch
            {
                //No multipart/form-data requests, find the body payload using a stream
                VMAbstractMember thememberforBYTEARRAY;
                // The body is stored as bytes only when the class declares BYTEARRAYCONTENT as a
                // native attribute; otherwise it is treated as text.
                if (model.AsDictionary.TryGetValue("BYTEARRAYCONTENT", out thememberforBYTEARRAY) && thememberforBYTEARRAY is VMNativeTypeAttribute)
                {
                    //this is the handling of binary data received as a stream into model.BYTEARRAYCONTENT
                    using (var ms = new MemoryStream())
                    {
                        await request.Body.CopyToAsync(ms);
                        UpdateNativeTypeAttributeBYTEARRAYCONTENT(thememberforBYTEARRAY as VMNativeTypeAttribute, ms, bindingContext);
                    }
                }
                else
                {
                    //this is the handling of text data received as a string into model.STRINGCONTENT
                    using (StreamReader reader = new StreamReader(request.Body))
                    {
                        string body = reader.ReadToEndAsync().Result;
                        if (body != null)
                        {
                            // STRINGCONTENT goes through the normal path walk, so if the class
                            // lacks it the text becomes a FormFields entry on the root instead.
                            UpdateWithoutSpecificTypeByCodeGen("STRINGCONTENT", body, model, bindingContext);
                        }
                    }
                }
            }

            // Conversion errors stay in ModelState and the result is success either way, so
            // rejected fields are visible only through ModelState.
            bindingContext.Result = ModelBindingResult.Success(model);
        }

        /// <summary>
        /// Adds one item to the model's FormFiles collection per uploaded file and fills whichever
        /// of Name, FileName, ContentType and Bytes the item class declares; absent members are
        /// skipped.
        /// </summary>
        void UpdateFile(string name, string fileName, string contentType, byte[] bytes, VMClass model, ModelBindingContext bindingContext)
        {
            VMAbstractMember member;
            model.TryGetValue("FormFiles", out member);
            if (member is VMManyAssociation)
            {
                var t = (member as VMManyAssociation).Descriptorofitems.CreateInstance(member.Owner, null);
                (member as IList).Add(t);
                if (t != null)
                {
                    t.AsDictionary.TryGetValue("Name", out VMAbstractMember name_member);
                    t.AsDictionary.TryGetValue("FileName", out VMAbstractMember fileName_member);
                    t.AsDictionary.TryGetValue("ContentType", out VMAbstractMember contentType_member);
                    t.AsDictionary.TryGetValue("Bytes", out VMAbstractMember bytes_member);

                    // The three text members go through the converting setter, so a non-string
                    // declared type is converted and errors are recorded under the member's own
                    // name.
                    if (name_member is VMNativeTypeAttribute && name != null)
                        UpdateNativeTypeAttribute(name_member as VMNativeTypeAttribute, "Name", name, bindingContext);
                    if (fileName_member is VMNativeTypeAttribute && fileName != null)
                        UpdateNativeTypeAttribute(fileName_member as VMNativeTypeAttribute, "FileName", fileName, bindingContext);
                    if (contentType_member is VMNativeTypeAttribute && contentType != null)
                        UpdateNativeTypeAttribute(contentType_member as VMNativeTypeAttribute, "ContentType", contentType, bindingContext);
                    if (bytes_member is VMNativeTypeAttribute)
                    {
                        var dt = (bytes_member as VMNativeTypeAttribute).ClassifierOnAttribute;
                        if (dt != null)
                        {
                            var type = dt.ObjectType;
                            if (type != null)
                            {
                                // A Nullable<T> is unwrapped first; byte[] is not Nullable<T>, so
                                // it passes unchanged, and any other declared type leaves Bytes
                                // unset.
                                var underlyingType = Nullable.GetUnderlyingType(type);
                                if (underlyingType != null) type = underlyingType;
                                if (type == typeof(byte[]))
                                {
                                    (bytes_member as VMNativeTypeAttribute).Value = bytes;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a FormFiles collection the file is dropped and only a log line records
                // it.
                Common.CentralLogging("WARNING: Missing the expected nesting FormFiles to receive file bytes " + model.ViewModelClass.Name);
            }
        }

        /// <summary>
        /// Walks a dotted key such as Client.LegalName from the root, creating missing
        /// single-association objects on the way, and writes the value into the native attribute it
        /// reaches.
        /// </summary>
        private void UpdateWithoutSpecificTypeByCodeGen(string key, string value, VMClass model, ModelBindingContext bindingContext)
        {
            //this function assumes keys in the form names with the . and without [] and being real model path from the root.
            var pathelements = key.Split('.');//DserialMe41.CorporateClient.LegalName

            VMClass p = model;

            foreach (var s in pathelements)
            {
                VMAbstractMember member;
                // Each segment is matched against the object reached so far, not against the root.
                bool hasvp = p.TryGetValue(s, out member);
                if (hasvp)
                {
                    if (member is VMSingleAssociation)
                    {
                        var t = (member as VMSingleAssociation).Value;
                        if (t == null)
                        {
                            // A missing child object is created and attached so deeper segments
                            // have somewhere to land; for Client.LegalName with no Client yet, a
                            // new Client is made before LegalName is set.
                            t = (member as VMSingleAssociation).DescriptorOfItem.CreateInstance(member.Owner, null);
                            (member as VMSingleAssociation).Value = t;
                        }

                        p = t;
                    }
                    else if (member is VMManyAssociation)
                    { 
                        //Cannot set values into these, no good way to give person an index
                        break;
                    }
                    else if (member is VMNativeTypeAttribute)
                    {
                        // The walk does not stop after a native attribute, so any further segments
                        // are looked up on the same object; the full dotted key names the
                        // ModelState entry if conversion fails.
                        UpdateNativeTypeAttribute(member as VMNativeTypeAttribute, key, value, bindingContext);
                    }
                }
                else
                {
                    // A segment not found on the current object becomes a FormFields key/value
                    // entry and ends the path; Key receives the segment, not the full dotted key.
                    VMAbstractMember container;
                    // FormFields is looked up on the object reached so far, so an unknown leaf
                    // under Client lands in Client's FormFields; when that object has no
                    // FormFields collection, the field is dropped.
                    p.TryGetValue("FormFields", out container);
                    if (container is VMManyAssociation)
                    {
                        var t = (container as VMManyAssociation).Descriptorofitems.CreateInstance(container.Owner, null);
                        (container as IList).Add(t);
                        if (t != null)
                        {
                            t.AsDictionary.TryGetValue("Key", out VMAbstractMember key_member);
                            if (key_member is VMNativeTypeAttribute)
                            {
                                t.AsDictionary.TryGetValue("Value", out VMAbstractMember value_member);
                                if (value_member is VMNativeTypeAttribute)
                                {
                                    // Both members go through the converting setter and both
                                    // report errors under the full dotted key.
                                    UpdateNativeTypeAttribute(key_member as VMNativeTypeAttribute, key, s, bindingContext);
                                    UpdateNativeTypeAttribute(value_member as VMNativeTypeAttribute, key, value, bindingContext);
                                }
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the raw body bytes only when the attribute is mutable and declared exactly as
        /// byte[]; any other type leaves it unset, and exceptions such as a missing classifier are
        /// recorded under BYTEARRAYCONTENT.
        /// </summary>
        private void UpdateNativeTypeAttributeBYTEARRAYCONTENT(VMNativeTypeAttribute member, MemoryStream value, ModelBindingContext bindingContext)
        {
            if (!member.Mutable)
                return;
            try
            {
                var dt = member.ClassifierOnAttribute;
                var type = dt.ObjectType;
                var underlyingType = Nullable.GetUnderlyingType(type);

                if (type == typeof(byte[])) //we don't check on nullable, just for writing!
                {
                    member.Value = value.ToArray();
                }
            }
            catch (Exception e)
            {
                bindingContext.ModelState.AddModelError("BYTEARRAYCONTENT", "Value is invalid. " + e.Message);
            }
        }

        /// <summary>
        /// Converts a posted string to the attribute's declared type and assigns it, recording
        /// failures in ModelState under the given key instead of throwing.
        /// </summary>
        private void UpdateNativeTypeAttribute(VMNativeTypeAttribute member, string key, string value, ModelBindingContext bindingContext)
        {
            //Also update ReadOnly attributes if they are ReadOnly because of being AssignedOnCreation
            if (member.Owner.VMClassDescriptor[member.Name].VMMemberKind == VMMemberKind.AssignedOnCreation)
            {
                member.Value = value;
                return;
            }

            if (!member.Mutable)
                return;

            try
            {
                var dt = member.ClassifierOnAttribute;
                
                var type = dt.ObjectType;
                var underlyingType = Nullable.GetUnderlyingType(type);
                if (underlyingType == null)
                {
                    // Convert.ChangeType parses with the current culture; "42" into int gives 42,
                    // while "" or "abc" throws and becomes a ModelState error, leaving the old
                    // value in place.
                    object parameter = Convert.ChangeType(value, type);
                    member.Value = parameter;
                }
                else
                {
                    // For a nullable type an empty string clears the value, so "" into int? gives
                    // null while "7" gives 7.
                    if (string.IsNullOrEmpty(value))
                    {
                        member.Value = null;
                    }
                    else
                    {
                        object parameter = Convert.ChangeType(value, underlyingType);
                        member.Value = parameter;
                    }
                }
            }
            catch (Exception e)
            {
                bindingContext.ModelState.AddModelError(key, "Value is invalid. " + e.Message);
            }
        }

    }

}
