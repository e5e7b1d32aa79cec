using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using TelsalinNet;

#pragma warning disable 1591


/// <summary>
/// Holder class for all the methods called by Telsalin to interact with a .Net object.
/// </summary>
public partial class ToTelsalinDelegates : MarshalByRefObject
{

    public delegates_DotNetFns Fns;
    public Int64 thunks;
    public int failed;
    public unsafe sTelsalinInterfaces* _sdyalog;

    public Int64 GetThunks() { return thunks; }
    public unsafe Int64 GetThunksAndStick() {
      // The holder is registered so that its handle keeps it alive while native code still uses
      // the thunk table.
      Module1.SaveObject(this);
      return GetThunks();
    }

    public unsafe ToTelsalinDelegates() {
      failed = 0;
      // A zero pointer means no interface table is attached yet.
      _sdyalog = (sTelsalinInterfaces*)0;
      thunks = 0;
    }

    public unsafe ToTelsalinDelegates(Int64 ptrs) {
      failed = 0;
      _sdyalog = (sTelsalinInterfaces*)0;
      thunks = ptrs;
    }


    /// <summary>
    /// constructor. Make a new object and invoke SetThunks.
    /// </summary> 
    public unsafe ToTelsalinDelegates(sTelsalinInterfaces* sdyalog) {
      SetThunks(sdyalog);
    }

    // <summary>
    // CallBaseConstructor
    // </summary>
    public unsafe int CallBaseConstructor(sTelsalinInterfaces* sdyalog, void* handle, void* type, Pocket** args)
    {
      return Module1._CallBaseConstructor(sdyalog, handle, type, args);
    }

    // <summary>
    // GetConstructors
    // </summary>
    public unsafe void* GetConstructors(sTelsalinInterfaces* sdyalog, void* type, int* flags)
    {
      return Module1._GetConstructors(type, flags);
    }

    // <summary>
    // Load
    // </summary>
    public unsafe void* Load(sTelsalinInterfaces* sdyalog, void* ass, Char* name, void* type, LOCALP* Args)
    {
      return Module1._Load(sdyalog,ass,name,type,Args, 0);
    }

    // <summary>
    // CallMethod
    // </summary>
    public unsafe int CallMethod(sTelsalinInterfaces* sdyalog, void* handle, void* methods, LOCALP* args, int baseref)
    {
      return Module1._CallMethod(sdyalog, handle, methods,args, baseref, 0);
    }

    // <summary>
    // GetProperty
    // </summary>
    public unsafe int GetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args)
    {
      return Module1._GetProperty(sdyalog, handle, method, args, 0);
    }

    // <summary>
    // SetProperty
    // </summary>
    public unsafe int SetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args, int indexable)
    {
      return Module1._SetProperty(sdyalog, handle, method, args, 0, indexable);
    }

    // <summary>
    // GetField
    // </summary>
    public unsafe int GetField(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args)
    {
      return Module1._GetField(sdyalog, handle, method, args, 0);
    }

    // <summary>
    // SetField
    // </summary>
    public unsafe int SetField(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args)
    {
      return Module1._SetField(sdyalog, handle, method, args, 0);
    }

    // <summary>
    // SetEventHandler
    // </summary>
    public unsafe int SetEventHandler(sTelsalinInterfaces* sdyalog, void* handle, int idx, void* events, int inst, int cls, Char* name, Char* fn)
    {
      // The object is looked up before the events table; when the handle holds nothing, no handler
      // is set and 0 is returned.
      object o = Module1.GetSavedObject(handle);
      Hashtable hashtable = (Module1.GetSavedObject(events) as Hashtable);
      if (null != o)
      {
        Type type = o.GetType();

        return Module1._SetEventHandler(sdyalog, type, o, idx, hashtable, inst, cls, name, fn);
      }
      return 0;
    }

    // <summary>
    // IsMember
    // </summary>
    public unsafe int IsMember(sTelsalinInterfaces* sdyalog, void* handle, void* type, Char* name, int* fnsyn, void** list, int flags)
    {
      object obj = Module1.GetSavedObject(handle);
      Type targetType = Module1.GetSavedType(obj, type);
      // A handle with no resolvable type is reported as "not a member" (0).
      if (null == targetType)
        return 0;

      return Module1._IsMember(targetType, obj, name, fnsyn, list, flags);
    }

    // <summary>
    // IsInterfaceMethod
    // </summary>
    public unsafe int IsInterfaceMethod(sTelsalinInterfaces* sdyalog, void* type, Char* name)
    {
      // The handle must hold a Type; the cast throws InvalidCastException for any other saved
      // object and NullReferenceException when nothing is saved under it.
      object obj = Module1.GetSavedObject(type);
      string s = new string(name);
      // GetMethod by name alone throws AmbiguousMatchException when the interface has overloads of
      // this name, so callers should expect an exception rather than 0 in that case.
      MethodInfo method = ((Type)obj).GetMethod(s);
      int rslt = 0;
      if (null != method)
      {
        Type toBeReturned = method.ReturnType;
        // Only whether there are parameters is reported, never how many.
        int pars = (method.GetParameters().Length == 0 ? 0 : 2);
        // Bit 1 means the method exists, bit 2 that it takes parameters and bit 4 that it returns
        // a value; a parameterless void method yields 1, one taking arguments and returning a
        // value yields 7.
        rslt = 1 | pars | (null != toBeReturned && !Utils.IsVoid(toBeReturned) ? 4 : 0);
      }

      return rslt;
    }

    // <summary>
    // NameIsEvent
    // </summary>
    public unsafe int NameIsEvent(sTelsalinInterfaces* sdyalog, void* handle, void* type, Char* name)
    {
      object obj = Module1.GetSavedObject(handle);

      if (null != obj)
        return Module1._IsEvent(Module1.GetSavedType(obj,type), name);

      return 0;
    }

    // <summary>
    // GetTypeFlags
    // </summary>
    public unsafe uint GetTypeFlags(sTelsalinInterfaces* sdyalog, void* handle)
    {
      uint flags = 0;
      // The cast throws when the handle holds a non-Type object.
      Type type = (Type)Module1.GetSavedObject(handle);
      
      if (null != type)
      {
        // Only the interface and sealed bits are reported; a handle that holds no type gives 0.
        flags = (uint)(type.IsInterface ? TypeFlags.IsInterface : 0);
        if (type.IsSealed)
          flags |= (uint)TypeFlags.IsSealed;
      }
      
      return flags;
    }

    // <summary>
    // GetTypeBuilder
    // </summary>
    public unsafe void* GetTypeBuilder(sTelsalinInterfaces* sdyalog, void* handle)
    {
      return Module1.SaveObject(Module1._GetTypeBuilder(handle));
    }

    // <summary>
    // Destroy
    // </summary>
    public unsafe int Destroy(void* handle, int dispose)
    {
      return Module1._Destroy(handle, dispose);
    }

    // <summary>
    // GetDesc
    // </summary>
    public unsafe int GetDesc(sTelsalinInterfaces* sdyalog, void* handle, void* type, Char* cp, int len, int full)
    {
      return Module1._GetDesc(handle, type, cp, len, full);
    }

    // <summary>
    // IsType
    // </summary>
    public unsafe int IsType(sTelsalinInterfaces* sdyalog, void* ass, Char* cp, void** handle)
    {
      Type type = Module1._IsType(ass, cp);
      // The handle is optional; when it is null the call only reports whether the type exists.
      if (handle != null)
      {
        if (null != type)
          *handle = Module1.SaveObject(type);
      }
      // Returns 1 when the name resolves to a type, otherwise 0.
      return (null != type ? 1 : 0);
    }

    // <summary>
    // _ToString
    // </summary>
    public unsafe int _ToString(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* lp)
    {
      return Module1.__ToString(sdyalog, handle, type, lp);
    }

    // <summary>
    // CreateTelsalinException
    // </summary>
    public unsafe void* CreateTelsalinException(sTelsalinInterfaces* sdyalog, int error, Char* msg, Char* stack, Char* source)
    {
      return Module1._CreateTelsalinException(error, msg, stack, source);
    }

    // <summary>
    // CreateException
    // </summary>
    public unsafe void* CreateException(sTelsalinInterfaces* sdyalog, LOCALP* lp)
    {
      return Module1._CreateException(lp);
    }

    // <summary>
    // BridgeStop
    // </summary>
    public unsafe int BridgeStop(sTelsalinInterfaces* sdyalog)
    {
      Module1._BridgeStop();
      return 1;
    }

    // <summary>
    // LoadAssembly
    // </summary>
    public unsafe int LoadAssembly(sTelsalinInterfaces* sdyalog, Char* file, int read)
    {
      return Module1._LoadAssembly(sdyalog, file, read);
    }

    // <summary>
    // LoadAssemblies
    // </summary>
    public unsafe void* LoadAssemblies(sTelsalinInterfaces* sdyalog, void* domain, void* ass, Char* names)
    {
      void* rslt = (void*)0;
      try
      {
        rslt = Module1._LoadAssemblies(sdyalog, domain, ass, names);
      }
      catch (Exception e)
      {
        // Only the first failure is shown; later ones are swallowed silently and return null,
        // since failed is never cleared here.
        if (failed == 0)
        {
          Module1._DisplayException(sdyalog, e, ADOC.DUMP);
          failed = 1;
        }
      }
      return rslt;
    }

    // <summary>
    // Cast
    // </summary>
    public unsafe void* Cast(sTelsalinInterfaces* sdyalog, int code, void* type, void* handle, LOCALP* args)
    {
      return Module1._Cast(sdyalog, code, type, handle, args);
    }

    // <summary>
    // DisplayException
    // </summary>
    public unsafe int DisplayException(sTelsalinInterfaces* sdyalog, void* handle, int debug)
    {
      Module1._DisplayException(sdyalog, Module1.GetSavedObject(handle) as System.Exception, debug);
      return 1;
    }

    // <summary>
    // IsNamespace
    // </summary>
    public unsafe bool IsNamespace(sTelsalinInterfaces* sdyalog, void* ass, Char* name)
    {
      return Module1._IsNamespace(sdyalog,ass,name);
    }

    // <summary>
    // IsTypeOrNamespace
    // </summary>
    public unsafe int IsTypeOrNamespace(sTelsalinInterfaces* sdyalog, Char* list)
    {
      return Module1._IsTypeOrNamespace(new string(list));
    }

    public unsafe int Compact(sTelsalinInterfaces* sdyalog)
    {
      return Module1._Compact();
    }

    public unsafe int ListAllMetaData(sTelsalinInterfaces* sdyalog)
    {
      return Module1._ListAllMetaData(sdyalog);
    }

    public unsafe int InstallMetaDataForType(sTelsalinInterfaces* sdyalog, Char* type) {
      return Module1._InstallMetaDataForType(sdyalog, new string(type));
    }


    // <summary>
    // Equality
    // </summary>
    public unsafe int Equality(sTelsalinInterfaces* sdyalog, void* id1, void* id2)
    {
      return Module1._Equality(id1, id2);
    }

    // <summary>
    // ReadUnicodeFile
    // </summary>
    public unsafe Pocket* ReadUnicodeFile(sTelsalinInterfaces* sdyalog, Char* file, int bytes_to_read)
    {
      return Module1._ReadUnicodeFile(sdyalog, new string(file), bytes_to_read);
    }


    // <summary>
    // DupHandle
    // </summary>
    public unsafe void* DupHandle(sTelsalinInterfaces* sdyalog, void* handle)
    {
      return Module1.DupSavedObject(handle);
    }

    // <summary>
    // InSysError
    // </summary>
    public unsafe int InSysError(sTelsalinInterfaces* sdyalog, int code, int err)
    {
      Module1._InSysError();
      return 1;
    }

    // <summary>
    // Break
    // </summary>
    public unsafe int Break(sTelsalinInterfaces* sdyalog, Char* str)
    {
      System.Diagnostics.Debugger.Break();
      return 1;
    }

    // <summary>
    // SortRefArray
    // </summary>
    public unsafe int SortRefArray(sTelsalinInterfaces* sdyalog, void** handles, int len, int up)
    {
      return Module1._SortRefArray(sdyalog, handles, len, up);
    }
    // <summary>
    // InUse
    // </summary>
    public unsafe int InUse(void* handle)
    {
      return Module1.IsAllocated(handle);
    }

    // <summary>
    // NewWorkspace
    // </summary>
    public unsafe void* NewWorkspace(sTelsalinInterfaces* sdyalog, Char* name, Char* wsid, Char* file, int flags, int ptrs, int isolation)
    {
      return Module1._NewWorkspace(sdyalog, name, wsid, file, flags, ptrs, isolation);
    }
    
    // <summary>
    // EmitFunction
    // </summary>
    public unsafe int EmitFunction(sTelsalinInterfaces* sdyalog, void* ws, void* ns, LOCALP* Fn)
    {
      return Module1._EmitFunction(ws,ns,Fn);
    }

    // <summary>
    // EmitField
    // </summary>
    public unsafe int EmitField(sTelsalinInterfaces* sdyalog, void* ws, void* ns, LOCALP* fld, ulong flags)
    {
      return Module1._EmitField(ws,ns,fld,flags);
    }

    // <summary>
    // EmitEvent
    // </summary>
    public unsafe int EmitEvent(sTelsalinInterfaces* sdyalog, void* ws, void* ns, LOCALP* @event)
    {
      return Module1._EmitEvent(ws,ns,@event);
    }

    // <summary>
    // RaiseEvent
    // </summary>
    public unsafe int RaiseEvent(sTelsalinInterfaces* sdyalog, void* handle, Char* name, LOCALP* args)
    {
      return Module1._RaiseEvent(sdyalog,handle,name,args);
    }

    // <summary>
    // GetEventArgs
    // </summary>
    public unsafe int GetEventArgs(sTelsalinInterfaces* sdyalog, void* handle, Char* name, LOCALP* args, void** iargs, void** imethod)
    {
      return Module1._GetEventArgs(sdyalog, handle, name, args, iargs, imethod);
    }

    // <summary>
    // NewNamespace
    // </summary>
    public unsafe void* NewNamespace(sTelsalinInterfaces* sdyalog, void* hWS, void* hNS, LOCALP* Class, int id, Char* name, Char* @base, Char* ints, Char* file, void* asms, int dbg)
    {
      return Module1._NewNamespace(hWS,hNS,Class,id,name,@base,ints,file,asms,dbg);
    }

    // <summary>
    // FinalizeWorkspace
    // </summary>
    public unsafe void* FinalizeWorkspace(sTelsalinInterfaces* sdyalog, void* hEmit, Char* name, Char* resource, Char* wsid)
    {
      return Module1._FinalizeWorkspace(hEmit,name,resource,wsid);
    }

    // <summary>
    // FinalizeNamespace
    // </summary>
    public unsafe int FinalizeNamespace(sTelsalinInterfaces* sdyalog, void* hEmit)
    {
      return Module1._FinalizeNamespace(hEmit);
    }

    // <summary>
    // EmitDestroy
    // </summary>
    public unsafe void EmitDestroy(sTelsalinInterfaces* sdyalog, void* hEmit)
    {
      Module1.DeleteSavedObject(hEmit);
    }


    // <summary>
    // EnumeratorCreate
    // </summary>
    public unsafe void* EnumeratorCreate(sTelsalinInterfaces* sdyalog, void* handle)
    {
      return Module1._EnumeratorCreate(handle);
    }

    // <summary>
    // EnumeratorGetNext
    // </summary>
    public unsafe int EnumeratorGetNext(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* lp)
    {
      return Module1._EnumeratorGetNext(sdyalog, handle, lp);
    }

    // <summary>
    // EnumeratorGetAll
    // </summary>
    public unsafe int EnumeratorGetAll(sTelsalinInterfaces* sdyalog, void* handle, LOCALP* lp)
    {
      return Module1._EnumeratorGetAll(sdyalog, handle, lp);
    }

    // <summary>
    // _Sync
    // </summary>
    public unsafe int _Sync(sTelsalinInterfaces* sdyalog, void* s)
    {
      return 0;
    }

    // <summary>
    // GetBaseImplementation
    // </summary>
    public unsafe void* GetBaseImplementation(sTelsalinInterfaces* sdyalog, void* handle, void* type)
    {
      return Module1._GetBaseImplementation(sdyalog,handle,type);
    }

    // <summary>
    // ClearAppDomain
    // </summary>
    public unsafe int ClearAppDomain(sTelsalinInterfaces* sdyalog)
    {
      Module1._EmitClearAppDomain();
      return 1;
    }

    // <summary>
    // GetNthStackSection
    // </summary>
    public unsafe Pocket* GetNthStackSection(sTelsalinInterfaces* sdyalog, int n)
    {
      return Module1._GetNthStackSection(sdyalog, n);
    }

    // <summary>
    // delObjectToPock
    // </summary>
    public unsafe Pocket* delObjectToPock(sTelsalinInterfaces* sdyalog, void* handle, int destroy)
    {
      object obj = Module1.GetSavedObject(handle);
      Pocket* rslt = Module1.ObjectToPock(sdyalog, obj);
      // The object is converted before the handle is deleted, because after deletion the saved
      // object can no longer be looked up.
      if (destroy != 0)
        Module1.DeleteSavedObject(handle);

      return rslt;
    }

    // <summary>
    // FindMethodMatch
    // </summary>
    public unsafe int FindMethodMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
      return Module1._FindMethodMatch(sdyalog, from_apl);
    }

    // <summary>
    // FindPropMatch
    // </summary>
    public unsafe int FindPropMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
      return Module1._FindPropMatch(sdyalog, from_apl);
    }

    // <summary>
    // CreateNetThread
    // </summary>
    public unsafe int CreateNetThread(sTelsalinInterfaces* sdyalog, void* map)
    {
      return Module1._CreateNetThread(sdyalog, map);
    }

    // <summary>
    // AbortNetThread
    // </summary>
    public unsafe int AbortNetThread(void* map)
    {
      return Module1._AbortNetThread(map);
    }

    // <summary>
    // ExitApplication - Called by the dll.
    // </summary>
    public unsafe int ExitApplication(sTelsalinInterfaces* sdyalog, int n)
    {
      // The process ends here, so the return value is never seen.
      System.Environment.Exit(n);
      return 0;
    }

    // <summary>
    // RemoveAllEvents - Called by the dll.
    // </summary>
    public unsafe int RemoveAllEvents(sTelsalinInterfaces* sdyalog, void* handle, void* events)
    {
      object obj = Module1.GetSavedObject(handle);
      Hashtable hashtable = Module1.GetSavedObject(events) as Hashtable;
      Module1._RemoveAllEvents(obj, hashtable);
      return 1;
    }

    // <summary>
    // GetControlHandle - Called from the dll.
    // </summary>
    public unsafe void* GetControlHandle(sTelsalinInterfaces* sdyalog, void* handle)
    {
      // The saved object is passed to the Windows Forms lookup, which resolves the control's
      // native handle.
      return (void*)Module1.WinFormsGetControlHandle(Module1.GetSavedObject(handle));
    }

    public unsafe Pocket* GetMembers(sTelsalinInterfaces* sdyalog, void* handle, void* type, int classes, int NonPublic) {
      object o = Module1.GetSavedObject(handle);
      Type targetType = Module1.GetSavedType(o, type);
      // A handle that resolves to no type gives a null result rather than an empty list.
      if (targetType == null) return null;
      BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
      // NonPublic widens the search to private and protected members; otherwise only public ones
      // are listed.
      flags = NonPublic == 0 ? flags : BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
      // Instance members are added when there is an instance, or when the top bit of classes is
      // set even for a bare type; without either, only static members are listed.
      flags |= o != null|| (classes & 0x80000000) != 0 ? BindingFlags.Instance : 0;
      return Module1._GetMembers(sdyalog, targetType, classes, flags);
    }

    // <summary>
    // GetDefaultProperty - Called from the dll.
    // </summary>
    public unsafe int GetDefaultProperty(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* lp)
    {
      object obj = Module1.GetSavedObject(handle);
      Type targetType = Module1.GetSavedType(obj,type);
      Module1._GetDefaultProperty(sdyalog,obj,targetType,lp);
      return 0;
    }

    // <summary>
    // SetDefaultProperty - Called from the dll.
    // </summary>
    public unsafe int SetDefaultProperty(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* lp)
    {
      object obj = Module1.GetSavedObject(handle);
      Type targetType = Module1.GetSavedType(obj,type);
      Module1._SetDefaultProperty(sdyalog,obj,targetType,lp);
      return 0;
    }

    // <summary>
    // FindNetDefaultProp - Called from the dll.
    // </summary>
    public unsafe void* FindNetDefaultProp(sTelsalinInterfaces* sdyalog, void* handle, void* type, uint* fnsyn)
    {      
      Type targetType = Module1.GetSavedType(Module1.GetSavedObject(handle), type);
      return Module1._FindNetDefaultProp(sdyalog, targetType, fnsyn);
    }

    // <summary>
    // GetMyType
    // </summary>
    public unsafe void* GetMyType(sTelsalinInterfaces* sdyalog, void* ptype, void* ass, Char* name)
    {
      return Module1._GetMyType(sdyalog, ptype, ass, name);
    }

    // <summary>
    // GetClassTree
    // </summary>
    public unsafe int GetClassTree(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* rslt)
    {
      return Module1._GetClassTree(sdyalog, handle, type, rslt);
    }

    // <summary>
    // GetMemberFlags
    // </summary>
    public unsafe uint GetMemberFlags(sTelsalinInterfaces* sdyalog, void* handle, Char* name, ulong len)
    {
      return Module1._GetMemberFlags(handle, name, len);
    }

    // <summary>
    // FindOverrideTargets
    // </summary>
    public unsafe uint FindOverrideTargets(sTelsalinInterfaces* sdyalog, void* type, void* asms, LOCALP* Fn)
    {
      return Module1._FindOverrideTargets(sdyalog, type,asms,Fn);
    }


    /// <summary>
    /// CheckThreadAbort - Always reports that no abort is pending.
    /// </summary>
    public int CheckThreadAbort() {
      return 0;
    }


    // <summary>
    // ClassImplementsMember - Returns false if the member is not implemented, true otherwise.
    // </summary>
    public unsafe bool ClassImplementsMember(sTelsalinInterfaces* sdyalog, void* cType, void* iType, Char* name, UInt64 n_len)
    {
      // A nonzero native result means the class implements the member.
      return 0 != Module1._ClassImplementsMember(cType, iType, name,n_len);
    }

    public struct delegates_DotNetFns
    {
      public System.Delegate Load;
      public System.Delegate CallMethod;
      public System.Delegate NameIsEvent;
      public System.Delegate GetTypeFlags;
      public System.Delegate GetTypeBuilder;
      public System.Delegate IsMember;
      public System.Delegate IsInterfaceMethod;
      public System.Delegate Destroy;
      public System.Delegate GetDesc;
      public System.Delegate GetProperty;
      public System.Delegate SetProperty;
      public System.Delegate SetEventHandler;
      public System.Delegate GetField;
      public System.Delegate SetField;
      public System.Delegate IsType;
      public System.Delegate IsNamespace;
      public System.Delegate IsTypeOrNamespace;
      public System.Delegate NewWorkspace;
      public System.Delegate NewNamespace;
      public System.Delegate EmitFunction;
      public System.Delegate EmitField;
      public System.Delegate EmitEvent;
      public System.Delegate RaiseEvent;
      public System.Delegate GetEventArgs;
      public System.Delegate FinalizeNamespace;
      public System.Delegate FinalizeWorkspace;
      public System.Delegate CreateTelsalinException;
      public System.Delegate CreateException;
      public System.Delegate CallBaseConstructor;
      public System.Delegate BridgeStop;
      public System.Delegate LoadAssembly;
      public System.Delegate LoadAssemblies;
      public System.Delegate Cast;
      public System.Delegate Compact;
      public System.Delegate ListAllMetaData;
      public System.Delegate InstallMetaDataForType;
      public System.Delegate InUse;
      public System.Delegate DisplayException;
      public System.Delegate Equality;
      public System.Delegate GetTypeOf;
      public System.Delegate ReadUnicodeFile;
      public System.Delegate DupHandle;
      public System.Delegate _Sync;
      public System.Delegate _ToString;
      public System.Delegate InSysError;
      public System.Delegate Break;
      public System.Delegate GetConstructors;
      public System.Delegate SortRefArray;
      public System.Delegate EmitDestroy;
      public System.Delegate EnumeratorCreate;
      public System.Delegate EnumeratorGetNext;
      public System.Delegate EnumeratorGetAll;
      public System.Delegate RunOperator;
      public System.Delegate RunmOperator;
      public System.Delegate GetBaseImplementation;
      public System.Delegate ClearAppDomain;
      public System.Delegate GetNthStackSection;
      public System.Delegate delObjectToPock;
      public System.Delegate FindMethodMatch;
      public System.Delegate FindPropMatch;
      public System.Delegate delPockToType;
      public System.Delegate CreateNetThread;
      public System.Delegate AbortNetThread;
      public System.Delegate SetThunks;
      public System.Delegate ExitApplication;
      public System.Delegate RemoveAllEvents;
      public System.Delegate GetControlHandle;
      public System.Delegate GetMembers;
      public System.Delegate GetDefaultProperty;
      public System.Delegate SetDefaultProperty;
      public System.Delegate FindNetDefaultProp;
      public System.Delegate GetMyType;
      public System.Delegate GetClassTree;
      public System.Delegate GetMemberFlags;
      public System.Delegate FindOverrideTargets;
      public System.Delegate CheckThreadAbort;
      public System.Delegate SetUnicodeTable;
      public System.Delegate ClassImplementsMember;
    }
}

#pragma warning restore 1591

namespace Telsalin
{
  /// <summary>
  /// Class to represent a reference argument.
  /// </summary>
  public class ByRef
  {
    private object _original;
    private object _value;
    private uint _flags;
    private System.Type _type;

    /// <summary>
    /// A reference that starts with value; its type is that of value (object when null).
    /// </summary>
    public ByRef(object value)
    {
      _value = value;
      _original = value;
      _type = (null != value ? value.GetType() : typeof(object));
      if (Utils.ObjectIsArray(value))
        _flags = 4;
    }

    /// <summary>
    /// Value of reference element
    /// </summary>
    public Object Value
    {
      get { return _value; }
      set
      {
        // Flag 4 marks an array reference: the new elements are copied into the original array in
        // place, so that whoever holds that array sees the change.
        if (0 != (_flags & 4))
        {
          Type ot;
          Type ct;
          if (_original != null)
            ot = _original.GetType();
          else
            ot = null;

          if (value != null)
            ct = value.GetType();
          else
            ct = null;

          // When either the original or the new value is null, the copy cannot be made and a
          // ByRefException is raised.
          if (null != ot && null != ct)
          {
            Array oo = _original as Array;
            Array oc = value as Array;
            try
            {
              int i = 0;
              // Indexes run over the new array, so a longer new array overruns the original and
              // ends in a ByRefException, while a shorter one leaves the tail of the original
              // unchanged.
              while (i < oc.Length)
              {
                oo.SetValue(oc.GetValue(i), i);
                i++;
              }
            }
            catch (Exception e)
            {
              throw new ByRefException();
            }
          }
          else
            throw new ByRefException();
        }

        // Value types are converted to the declared type, so an APL number in another numeric
        // type, such as a double 3.0 for an int, is stored as 3; a value that cannot be converted
        // raises a ByRefException.
        if (_type.IsValueType)
        {
          try
          {
            _value = System.Convert.ChangeType(value, _type);
          }
          catch (Exception e)
          {
            throw new ByRefException();
          }
        }
        else _value = value;
      }
    }
    /// <summary>
    /// If obj is a ByRef then returns obj otherwise returns null.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static ByRef Convert(object obj)
    {
      return obj as ByRef;
    }

    /// <summary>
    /// Invoked by callback routines after an APL call
    /// to set the result value.
    /// </summary>
    public unsafe void SetValue(sTelsalinInterfaces* sdyalog, LOCALP* lp)
    {
      // The LOCALP is read as a pointer to a pointer to the result Pocket, which is converted to
      // the declared type and then assigned through Value, so all the rules of the setter apply.
      Value = Module1.PockToType(sdyalog, (Pocket**) *(Int64*) lp, (int) tagNET_TO_APL.YIELD_CLEANUP, _type);
    }

    // <summary>
    // ToStringVector
    // </summary>
    public static string[] ToStringVector(object obj)
    {
      string[] rslt = null;

      try
      {
        // An array becomes one string per element; an element that is not a string becomes null
        // rather than failing.
        if (Utils.ObjectIsArray(obj))
        {
          Array vector = obj as Array;
          rslt = new string[vector.Length];
          int i = 0;
          while (i < vector.Length)
          {
            rslt[i] = vector.GetValue(i) as string;
            i++;
          }
        }
        else
        {
          // A scalar becomes a one-element vector, and a non-string becomes { null }.
          rslt = new string[1];
          rslt[0] = obj as string;
        }
      }
      catch (Exception e)
      {
        throw new ByRefException();
      }
      return rslt;
    }

  }
}

internal class TelsalinErrorException : System.Exception
{
  public unsafe TelsalinErrorException(Char* msg) : base(new string(msg))
  {
  }

  // An APL error: its number as HResult, its source, and its APL stack ahead of the .NET one.
  public string stack;
  public unsafe TelsalinErrorException(int error, Char* msg, Char* stack, Char* source) : base(new string(msg))
  {
    HResult = error;
    this.stack = new string(stack);
    Source = new string(source);
  }
  public override string StackTrace { get { return null == base.StackTrace ? stack : stack + Environment.NewLine + base.StackTrace; } }
}

internal class MetadataReader
{
  public unsafe sTelsalinInterfaces* sdyalog;

  // Returns the name of the assembly represented by Ass,
  // or its full display name if it has no simple name.
  public string GetAssemblyName(Assembly Ass)
  {
    AssemblyName an = Ass.GetName(false);
    // Falls back to the full display name when the simple name is null.
    return an.Name ?? an.ToString();
  }

  // <summary>
  // Dispose
  // </summary>
  public void Dispose()
  {
    System.GC.SuppressFinalize(this);
  }
}

/// <summary>
/// Exception class thrown when a field cannot be initialised.
/// </summary>
public class TelsalinInitFieldException : System.Exception
{
  public TelsalinInitFieldException(string msg, System.Exception e) : base(msg, e) { }
}

/// <summary>
/// Exception class thrown when Load fails
/// </summary>
public class TelsalinLoadException : System.Exception
{
  public unsafe TelsalinLoadException(Char* msg) : base(new string(msg)) { }
}

/// <summary>
/// Exception class thrown when new object creation fails
/// </summary>
public class TelsalinCreateInstanceException : System.Exception
{
  public unsafe TelsalinCreateInstanceException(Char* msg) : base(new string(msg)) { }
}



/// <summary>
/// attribute holding binary data.
/// </summary>
public class BinaryAttribute : Attribute
{
  public byte[] _ws;

  public BinaryAttribute(byte[] ws)
  {
    this._ws = ws;
  }
}

/// <summary>
/// class enabling generation of initial field value attributes.
/// _bytes is a byte array holding the initial value.
/// </summary>
public class InitialFieldValue : Attribute
{
  public byte[] _bytes;
  public InitialFieldValue(byte[] bytes)
  {
    this._bytes = bytes;
  }
}

/// <summary>
/// attribute enabling generation of "source file" metadata.
/// </summary>
public class TelsalinSourceFileAttribute : Attribute
{
  public string file;
  public TelsalinSourceFileAttribute(string _file)
  {
    this.file = _file;
  }
}

/// <summary>
/// attribute enabling generation of "debug level" metadata.
/// </summary>
public class TelsalinDebugAttribute : Attribute
{
  public int debug;
  public TelsalinDebugAttribute(int _debug)
  {
    this.debug = _debug;
  }
}

/// <summary>
/// attribute to configure application isolation
/// </summary>
public class TelsalinIsolationAttribute : Attribute
{
  public int isolation;
  public TelsalinIsolationAttribute(int _isolation)
  {
    this.isolation = _isolation;
  }
}


/// <summary>
/// Class to bridge from Telsalin to arbitrary Assembly/Class.
/// </summary>
public partial class ToTelsalin
{
  protected unsafe sTelsalinInterfaces* sdyalog;
  protected unsafe sTelsalinInterfaces* my_sdyalog;
  private int idx_class;
  private int debug;
  private ToTelsalinDelegates delegates;
  private string _AssemblyName;
  private int _isolation;
  private Int64 _ptrs;

  /// <summary>
  /// Unload the appdomain
  /// </summary>
  public unsafe void unload_domain(object sender, EventArgs e)
  {
    // This handler runs as the domain unloads, so the domain's friendly name is read while it is
    // still available.
    char* s_assname =  Module1.StringToHGlobal(_AssemblyName);
    char* s_domain =  Module1.StringToHGlobal(AppDomain.CurrentDomain.FriendlyName);
    // The strings are allocated in unmanaged memory for the native call and must be freed
    // afterwards, in either order.
    Module1.SyncUnloadDomain(sdyalog, delegates.GetThunks(), s_domain, s_assname);
    Module1.FreeHGlobal(s_assname);
    Module1.FreeHGlobal(s_domain);
  }


  public void unload_process(object sender, EventArgs e)
  {
  }

  /// <summary>
  /// Make a copy of the file src as dst and load it as a library.
  /// </summary>
  public static unsafe HINSTANCE__* MakeTempCopy(string s_src, string s_dst) {
    char* pdst =  Module1.StringToHGlobal(s_dst);
    char* psrc =  Module1.StringToHGlobal(s_src);
    Module1.CopyFileW(psrc, pdst, /*failifexists*/ 0);
    // The file is opened with delete-on-close and shared read, so the temporary copy disappears
    // once the loaded library and this handle both release it.
    void* hf = Module1.CreateFileW(pdst, 0x100u, 1u /*FILE_SHARE_READ*/, (void*) 0, 3u /*OPEN_EXISTING*/, 0x04000000u /*FILE_FLAG_DELETE_ON_CLOSE*/, (void*)0);
    HINSTANCE__* rslt = Module1.LoadLibraryW(pdst);
    // Closing this handle before the library is freed leaves the delete pending until the library
    // lets go of the file.
    Module1.CloseHandle(hf);
    Module1.FreeHGlobal(pdst);
    Module1.FreeHGlobal(psrc);
    return rslt;
  }

  public static unsafe void DeleteOld(string path) {
    // The pattern matches temporary copies left behind by earlier runs; a file that is still
    // locked simply fails to delete.
    string[] files = Directory.GetFiles(path, "*_ad_*telsalin120*");
    int i = 0;

    // The do-while needs this guard, because it would otherwise index into an empty array.
    if (0 < files.Length) {
      do {
        char* p_file =  Module1.StringToHGlobal(files[i]);
        Module1.DeleteFileW(p_file);
        Module1.FreeHGlobal(p_file);
        i++;
      } while (i < files.Length);
    }
  }

  /// <summary>
  /// Constructor.
  /// </summary>
  public unsafe ToTelsalin(int sd, int ptrs, int _idx_class, int dbg)
  {
    idx_class = _idx_class;
    // The thunk table address is kept in _ptrs and also handed to the delegates holder, which
    // passes it back on every synchronous call.
    _ptrs = ptrs;
    debug = dbg;
    sdyalog = (sTelsalinInterfaces*)sd;
    this.delegates = new ToTelsalinDelegates(ptrs);
  }

  /// <summary>
  /// Constructor. Calls _ToTelsalin passing in the type, and if that succeeds
  /// executes the initializer (init) and then the class side function (cctor) where defined.
  /// </summary>
  public ToTelsalin(Assembly ass, string name, int dbg, System.Type t, string cctor, string init) {
    // A zero result from _ToTelsalin means setup failed, so neither init nor cctor is run.
    if (0 != _ToTelsalin(ass, name, dbg, t)) {
      //Call init first
      if (init != null)
        Call(init, null, idx_class, null, null);
      if (cctor != null)
        Call(cctor, null, idx_class, null, null);
    }
  }
  /// <summary>
  /// Constructor. Calls _ToTelsalin passing in the type.
  /// Does not invoke cctor.
  /// </summary>
  public ToTelsalin(Assembly ass, string name, int dbg, System.Type t) {
    _ToTelsalin(ass, name, dbg, t);
  }

  /// <summary>
  /// Call a method, get a property, set a property, get a field or set a field of this assembly.
  /// <param name="Name">name of method/class</param>
  /// <param name="PropName">Defined if this is a field access or a property get/set</param>
  /// <param name="target">index of calling class. If zero, the class index of this object is used.</param>
  /// <param name="args">arguments to the method.</param>
  /// <param name="RsltType">type of the result</param>
  /// </summary>
  public unsafe object Call(string Name, string PropName, int target, object args, Type RsltType)
  {
    // A target of 0 means the call is made on this object's own class index.
    int t_idx = (0 != target ? target : idx_class);
    return Module1.SyncCall(this.sdyalog, t_idx, idx_class, delegates.GetThunks(), Name, PropName, args, RsltType);
  }

  // <summary>
  // GetTriggeredField
  // </summary>
  public unsafe object GetTriggeredField(int idx, string FieldName, Type FieldType)
  {
    return Module1.SyncAccessField(this.sdyalog, idx, idx_class, delegates.GetThunks(), FieldName, null, FieldType);
  }

  // <summary>
  // SetTriggeredField
  // </summary>
  public unsafe void SetTriggeredField(int idx, string FieldName, object Value, Type FieldType)
  {
    Module1.SyncAccessField(this.sdyalog, idx, idx_class, delegates.GetThunks(), FieldName, Value, FieldType);
  }

  // <summary>
  // InstanceDestroy
  // </summary>
  public void InstanceDestroy(int idx)
  {
  }

  // <summary>
  // Dispose
  // </summary>
  public void Dispose()
  {
    System.GC.SuppressFinalize(this);
  }
}

internal class FunctionDefinition
{
  public string Name;
  public Type ReturnType;
  public Type[] ArgTypes;
  public string[] ArgNames;
  public MethodAttributes atts;

  public FunctionDefinition[] Append(FunctionDefinition[] all)
  {
    int i;
    int j = all.Length;
    // Returns a new array one longer, with this definition last; the input array is left
    // unchanged, so every call copies all the definitions before it.
    FunctionDefinition[] rslt = new FunctionDefinition[j+1];
    i = 0;
    while (i < j) { rslt[i] = all[i]; i++; }
    rslt[i] = this;
    return rslt;
  }
}
