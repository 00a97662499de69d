#!/usr/bin/python3
"""Makes the tests' DICOM files with pydicom (Debian's python3-pydicom), never with the stand-in.
Run from this folder: /usr/bin/python3 make_data.py"""
import os
from pydicom.dataset import Dataset, FileDataset, FileMetaDataset
from pydicom.sequence import Sequence
from pydicom.uid import ImplicitVRLittleEndian, ExplicitVRLittleEndian


def image(path, syntax, charset, name, sop, number, frames=1, bits=16, **extra):
    meta = FileMetaDataset()
    meta.MediaStorageSOPClassUID = "1.2.840.10008.5.1.4.1.1.7"
    meta.MediaStorageSOPInstanceUID = sop
    meta.TransferSyntaxUID = syntax
    meta.ImplementationClassUID = "1.2.3.4.5"
    ds = FileDataset(path, {}, file_meta=meta, preamble=b"\0" * 128)
    ds.is_little_endian = True
    ds.is_implicit_VR = syntax == ImplicitVRLittleEndian
    if charset:
        ds.SpecificCharacterSet = charset
    ds.SOPClassUID = meta.MediaStorageSOPClassUID
    ds.SOPInstanceUID = sop
    ds.PatientName = name
    ds.PatientSex = "M"
    ds.PatientBirthDate = "19800101"
    ds.PatientAge = "040Y"
    ds.OtherPatientIDs = "OLD-1"
    ds.InstitutionName = "City Hospital"
    ds.Manufacturer = "Maker"
    ds.ManufacturerModelName = "Model-1"
    ds.StudyDate, ds.StudyTime, ds.SeriesDate, ds.SeriesTime = "20240102", "101010", "20240102", "101500"
    ds.InstanceNumber = number
    for key, value in extra.items():
        setattr(ds, key, value)
    ds.SamplesPerPixel = 1
    ds.PhotometricInterpretation = "MONOCHROME2"
    ds.Rows = ds.Columns = 4
    ds.BitsAllocated = ds.BitsStored = bits
    ds.HighBit = bits - 1
    ds.PixelRepresentation = 0
    if frames > 1:
        ds.NumberOfFrames = frames
    ds.PixelData = bytes(range(16 * bits // 8 * frames))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    ds.save_as(path, write_like_original=False)


study1 = dict(PatientID="P1", StudyInstanceUID="1.2.3.1", StudyID="S1", StudyDescription="Head",
              SeriesInstanceUID="1.2.3.1.1", SeriesNumber=1, SeriesDescription="Axial")
image("import/p1/second.dcm", ImplicitVRLittleEndian, None, "Li^Lei", "1.2.3.1.1.2", 2, **study1)
reference = Dataset()
reference.ReferencedSOPClassUID = "1.2.840.10008.5.1.4.1.1.7"
reference.ReferencedSOPInstanceUID = "1.2.3.1.1.2"
image("import/p1/first.dcm", ExplicitVRLittleEndian, None, "Li^Lei", "1.2.3.1.1.1", 1,
      ReferencedImageSequence=Sequence([reference]), **study1)
image("import/p2/frames.dcm", ExplicitVRLittleEndian, "GB18030", "张三", "1.2.3.2.1.1", 1, frames=2, bits=8,
      PatientID="P2", StudyInstanceUID="1.2.3.2", StudyID="S2", StudyDescription="头部",
      SeriesInstanceUID="1.2.3.2.1", SeriesNumber=3, SeriesDescription="冠状")
os.makedirs("import/notes", exist_ok=True)
with open("import/notes/readme.txt", "w") as f:
    f.write("not a DICOM file\n")

# One study whose two series share a description, and a third without one.
study5 = dict(PatientID="P5", StudyInstanceUID="1.2.3.5", StudyID="S5", StudyDescription="Spine")
image("series/a.dcm", ExplicitVRLittleEndian, None, "Zhao^Liu", "1.2.3.5.1.1", 1,
      SeriesInstanceUID="1.2.3.5.1", SeriesNumber=1, SeriesDescription="Axial", **study5)
image("series/b.dcm", ExplicitVRLittleEndian, None, "Zhao^Liu", "1.2.3.5.2.1", 1,
      SeriesInstanceUID="1.2.3.5.2", SeriesNumber=2, SeriesDescription="Axial", **study5)
image("series/c.dcm", ExplicitVRLittleEndian, None, "Zhao^Liu", "1.2.3.5.3.1", 1,
      SeriesInstanceUID="1.2.3.5.3", SeriesNumber=3, **study5)
