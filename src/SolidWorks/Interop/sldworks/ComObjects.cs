/*
 * Declares early-bound COM interop interfaces for the CAD application's annotation, note, model
 * document and application objects. Each interface is matched to its library type by Guid, and
 * each member states its dispatch id, so calls are carried out by the COM object and not by
 * managed code. Strings cross the boundary as BSTRs. Results typed object arrive either as
 * IDispatch pointers or as VARIANTs, so callers must cast or unpack them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// Interop type matched to the CAD type library by Guid; every DispId must equal the
    /// library's id.
    /// </summary>
    [ComImport]
    [Guid("83A33DA9-27C5-11CE-BFD4-00400513BB57")]
    public interface IAnnotation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        bool SetPosition([In] double X, [In] double Y, [In] double Z);

        /// <summary>
        /// A COM property's get and put share one dispatch id, so both accessors repeat 27; the
        /// setter's value parameter is marked In only.
        /// </summary>
        [DispId(27)]
        int Color
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(27)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(27)]
            [param: In]
            set;
        }
    }

    [ComImport]
    [Guid("83A33D55-27C5-11CE-BFD4-00400513BB57")]
    public interface INote
    {
        /// <summary>
        /// Marshalled as Interface, the returned pointer is wrapped directly as the Annotation type
        /// rather than handed back as a bare IDispatch object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(86)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Annotation IGetAnnotation();
    }

    [ComImport]
    [Guid("B90793FB-EF3D-4B80-A5C4-99959CDB6CEB")]
    public interface IModelDoc2
    {
        /// <summary>
        /// The marshaller converts the returned BSTR to a managed string and frees the BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65607)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetTitle();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65608)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPathName();

        [DispId(65761)]
        bool Visible
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(65761)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(65761)]
            [param: In]
            set;
        }

        /// <summary>
        /// Comes back as a bare IDispatch wrapper typed object; callers cast it to the interop
        /// interface they expect.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65801)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FirstFeature();

        /// <summary>
        /// UnmanagedType.Struct on an object return means a VARIANT: an array result arrives as a
        /// managed array boxed in object, and an empty VARIANT arrives as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(65972)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetConfigurationNames();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(66159)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object InsertNote([In][MarshalAs(UnmanagedType.BStr)] string Text);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(66227)]
        bool ForceRebuild3([In] bool TopOnly);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(66263)]
        void ClearSelection2([In] bool All);

        /// <summary>
        /// Read-only: only a getter is declared, so the extension object cannot be replaced through
        /// this interface.
        /// </summary>
        [DispId(66306)]
        ModelDocExtension Extension
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(66306)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [ComImport]
    [Guid("83A33D22-27C5-11CE-BFD4-00400513BB57")]
    public interface ISldWorks
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        void ExitApp();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        void CloseDoc([In][MarshalAs(UnmanagedType.BStr)] string Name);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string RevisionNumber();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(24)]
        void DocumentVisible([In] bool Visible, [In] int Type);

        /// <summary>
        /// Reuses dispatch id 27, as IAnnotation.Color does; dispatch ids are scoped to their own
        /// interface, so the two do not collide.
        /// </summary>
        [DispId(27)]
        bool Visible
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(27)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(27)]
            [param: In]
            set;
        }

        [DispId(28)]
        bool UserControl
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(28)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(28)]
            [param: In]
            set;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(56)]
        bool ReplaceReferencedDocument([In][MarshalAs(UnmanagedType.BStr)] string ReferencingDocument, [In][MarshalAs(UnmanagedType.BStr)] string ReferencedDocument, [In][MarshalAs(UnmanagedType.BStr)] string NewReference);

        /// <summary>
        /// Returns a VARIANT, unpacked the same way as IModelDoc2.GetConfigurationNames.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(104)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetDocumentDependencies2([In][MarshalAs(UnmanagedType.BStr)] string Document, [In] bool Traverseflag, [In] bool Searchflag, [In] bool AddReadOnlyInfo);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(111)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object NewDocument([In][MarshalAs(UnmanagedType.BStr)] string TemplateName, [In] int PaperSize, [In] double Width, [In] double Height);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(119)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetUserPreferenceStringValue([In] int UserPreference);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(166)]
        int GetProcessID();

        /// <summary>
        /// Errors and Warnings are passed by reference in both directions, so the caller supplies
        /// starting values and reads back what the call writes; the document comes back as a
        /// ModelDoc2 interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(167)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ModelDoc2 OpenDoc6([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] int Type, [In] int Options, [In][MarshalAs(UnmanagedType.BStr)] string Configuration, [In][Out] ref int Errors, [In][Out] ref int Warnings);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(229)]
        bool CloseAllDocuments([In] bool IncludeUnsaved);

        /// <summary>
        /// Unlike OpenDoc6, Error is out only, so the caller gives it no starting value and reads
        /// it after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(270)]
        bool RunMacro2([In][MarshalAs(UnmanagedType.BStr)] string FilePathName, [In][MarshalAs(UnmanagedType.BStr)] string ModuleName, [In][MarshalAs(UnmanagedType.BStr)] string ProcedureName, [In] int Options, out int Error);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(273)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetDocuments();
    }
}
